/*
 * Wraps a COMException together with a caller-supplied name. It keeps the original as
 * InnerException and reports the original's error code and an extended message.
 */
using System.Runtime.InteropServices;

namespace Autodesk.Revit.RS.Common.ClientServer.Helper.Exceptions
{
    public class OleCOMException : COMException
    {
        public string Name = string.Empty;

        public OleCOMException(string name, COMException comException)
            : base(comException.Message, comException)
        {
            Name = name;
        }

        public OleCOMException(string name, string message, COMException comException)
            : base(message + " : " + comException.Message, comException)
        {
            Name = name;
        }

        public override int ErrorCode
        {
            get
            {
                // The cast holds because both constructors pass a COMException as the inner
                // exception.
                return ((COMException)InnerException).ErrorCode;
            }
        }

        public override string Message
        {
            get
            {
                // Appends the name and the inner error code, e.g. "Open failed ; Name : Doc; Error
                // Code : " followed by the code.
                return string.Format("{0} ; Name : {1}; Error Code : {2}", base.Message, Name, ErrorCode);
            }
        }
    }
}
