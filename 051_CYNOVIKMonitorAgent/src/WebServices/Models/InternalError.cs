/*
 * Reports whether an error occurred and its message; the parameterless constructor starts with no
 * error.
 */
namespace CYNOVIK.MonitorAgent.WebServices.Models
{
    public class InternalError
    {
        public InternalError()
        {
            HasError = false;
        }
        public InternalError(bool hasError)
        {
            HasError = hasError;
        }
        public bool HasError { get; set; }
        public string Message { get; set; }
    }
}
