/*
 * Commands as enum values numbered from 0 in declaration order, so inserting a member renumbers
 * every later one.
 */
namespace RequestAnalyzer
{
    public enum TRepositoryCommands
    {
        cmdGetFile,
        cmdThumb,
        cmdFlipRotate,
        cmdGray,
        cmdZip,
        cmdUnzip,
        cmdPlay,
        cmdConvert,
        cmdWriteImage,

        cmdResizeFile,
        cmdPlayReal,

        cmdWrdSpltUnt,
        cmdWrdSpltPg,

        cmdPDFSplt,
        cmdWebPageView
    }
}
