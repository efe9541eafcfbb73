/*
 * Carries one folder's monitoring settings on top of the inherited location configuration, as
 * plain auto-properties that check nothing on assignment.
 */
using CYNOVIK.MonitorAgent.FileFolder.Models.Interfaces;
using CYNOVIK.MonitorAgent.FileFolder.Models.Settings;

namespace CYNOVIK.MonitorAgent.FileFolder.Models
{
	public class FolderConfiguration : BaseLocationConfiguration
	{
		public int		CategoryId			{ get; set; }
		/// <summary>
		/// Defaults to false unless explicitly set.
		/// </summary>
		public bool		ReturnAllFileNames	{ get; set; }
		public TimeEvaluationType TimeEvaluationType { get; set; }
		public Impersonation Impersonation { get; set; }
	}
}
