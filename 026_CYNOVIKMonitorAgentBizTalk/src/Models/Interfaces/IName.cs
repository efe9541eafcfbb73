namespace CYNOVIK.MonitorAgent.BizTalk.Models.Interfaces
{
    /* These elements have this */
    public interface IName
    {
        /* name*/
        string Name
        {
            // Display name used to identify the element.
            get; set;
        }
        
    } // end IName

} // end namespace
