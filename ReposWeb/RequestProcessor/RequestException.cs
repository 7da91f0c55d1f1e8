/*
 * An exception carrying a numeric request error id beside its message. GenerateRequestException
 * always throws, so code after a call to it never runs.
 */
using System;

namespace RequestProcessor
{
    public class RequestException : Exception
    {
        private int m_exceptionId;

        public int exceptionId
        {
            get { return m_exceptionId; }
            set { m_exceptionId = value; }
        }

        public RequestException(int excId, string excMsg)
            : base(excMsg)
        {
            m_exceptionId = excId;
        }

        public static void GenerateRequestException(int excId, string excMsg)
        {
            throw new RequestException(excId, excMsg);
        }
    }
}
