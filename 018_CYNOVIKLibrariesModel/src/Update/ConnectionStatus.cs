
/*
 * Reports connection success and an optional error; HasError just tests Error for null.
 */
namespace CYNOVIK.Libraries.Model.Update
{
    public class ConnectionStatus
    {
        public bool Established { get; set; }

        public Api.v2.Error Error { get; set; }

        public bool HasError { get { return Error != null; } }
    }
}
