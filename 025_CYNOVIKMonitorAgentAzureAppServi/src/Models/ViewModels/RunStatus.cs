/*
 * Pairs a status label with an icon class name. The parameterless constructor leaves both null.
 */
namespace CYNOVIK.MonitorAgent.AzureAppServices.Models.ViewModels
{
    public class RunStatus
    {
        public RunStatus()
        {
        }

        public RunStatus(string text, string icon)
        {
            Text = text;
            Icon = icon;
        }

        public string Text { get; set; }

        public string Icon { get; set; }
    }
}
