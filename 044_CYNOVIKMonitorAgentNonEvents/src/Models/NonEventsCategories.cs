/*
 * Category ids as read-only constants used by CategoriesHelper: 1 to 4 for the interval kinds and
 * 8 for ACK/NAK.
 */
namespace CYNOVIK.MonitorAgent.NonEvents.Models
{
	public static class NonEventsCategories
	{
		public static int FullInterval { get { return 1; } }
		public static int PartialInterval { get { return 2; } }
		public static int PartialFloatingInterval { get { return 3; } }
		public static int MonthlyInterval { get { return 4; } }
		public static int AckNak { get { return 8; } }
	}
}
