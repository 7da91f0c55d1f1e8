/*
 * Empty class whose only member is a parameterless constructor that does nothing.
 */
using Repository;
using FileProcessingTools;

namespace OfficeProcessors.Units
{
    public class OfficeProcessors
    {
        public OfficeProcessors()
        {

        }
    }
}
