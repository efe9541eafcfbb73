/*
 * Declares an event type that holds no data and no behaviour.
 */
namespace CYNOVIK.Libraries.Model.Log
{
    public class APIMonitorEvent
    {
        public APIMonitorEvent()
        {
        }
    }
}
