/*
 * Names the keys under which system parameters are stored and looked up, for example by
 * SystemParameterManager.GetByKey. Each value is produced by nameof, so it equals the field's own
 * name. Renaming a field therefore changes the key string, and it stops matching rows already
 * stored under the old name. The fields are static readonly strings, so callers read them at run
 * time rather than having them compiled in as const values would be.
 */
namespace CYNOVIK.Libraries.Core
{
	public static class SystemParameterKeys
	{
		public static readonly string MaxNumberOfRowsReturnedInClientQuery = nameof(MaxNumberOfRowsReturnedInClientQuery);
		public static readonly string MessageProcessingTimerInterval = nameof(MessageProcessingTimerInterval);
		public static readonly string MessageProcessingBatchSize = nameof(MessageProcessingBatchSize);
		public static readonly string MessageProcessingMaxBodySize = nameof(MessageProcessingMaxBodySize);
		/// <summary>
		/// Read when a message type is created on demand. A missing parameter gives 28 days, a null
		/// Value gives null, and a non-negative integer is used as is. A negative or unparsable
		/// value falls back to 28. For example, "10" yields 10 and "-5" yields 28.
		/// </summary>
		public static readonly string DaysToKeepMessageEventsDefault = nameof(DaysToKeepMessageEventsDefault);
		/// <summary>
		/// Also read on message type creation, then capped by the events value. For example, events
		/// "10" with data "30" gives 10 for both bodies and context; a null events value forces
		/// data to null as well.
		/// </summary>
		public static readonly string DaysToKeepMessageDataDefault = nameof(DaysToKeepMessageDataDefault);
		/// <summary>
		/// CreateIfNotExistsInternal does not read this key; it sets DaysToKeepContext from the
		/// data value.
		/// </summary>
		public static readonly string DaysToKeepMessageContextDefault = nameof(DaysToKeepMessageContextDefault);
		public static readonly string SearchFieldExpressionTypesPluginFolder = nameof(SearchFieldExpressionTypesPluginFolder);
		public static readonly string DeleteOldEventsAndDataTimerInterval = nameof(DeleteOldEventsAndDataTimerInterval);
		public static readonly string MissingEventsDays = nameof(MissingEventsDays);
		public static readonly string CleanUpTimerInterval = nameof(CleanUpTimerInterval);
		public static readonly string DaysToKeepLogAudits = nameof(DaysToKeepLogAudits);
		public static readonly string EDIMessageTypeParseString = nameof(EDIMessageTypeParseString);
		public static readonly string AlarmPluginsFolder = nameof(AlarmPluginsFolder);
		public static readonly string DaysToKeepMonitorEvents = nameof(DaysToKeepMonitorEvents);
		public static readonly string Version = nameof(Version);
		public static readonly string DaysToSplitDatabaseOn = nameof(DaysToSplitDatabaseOn);
		public static readonly string SizeToSplitDatabaseOn = nameof(SizeToSplitDatabaseOn);
		public static readonly string CustomerName = nameof(CustomerName);
		public static readonly string EnvironmentName = nameof(EnvironmentName);
		public static readonly string EnvironmentColor = nameof(EnvironmentColor);
		public static readonly string AdminRoleName = nameof(AdminRoleName);
		public static readonly string AllowResubmit = nameof(AllowResubmit);
		public static readonly string AllowRepair = nameof(AllowRepair);
		public static readonly string AllowDeleteOfEvents = nameof(AllowDeleteOfEvents);
		public static readonly string DefaultRolesInViews = nameof(DefaultRolesInViews);
		public static readonly string AllowExport = nameof(AllowExport);
		public static readonly string AllowRepositoryAutomapping = nameof(AllowRepositoryAutomapping);
		public static readonly string ProductKey = nameof(ProductKey);
		public static readonly string SqlPackageExecutable = nameof(SqlPackageExecutable);
		public static readonly string ImLogServiceUsers = nameof(ImLogServiceUsers);
		public static readonly string ImLogAccessRoles = nameof(ImLogAccessRoles);
		public static readonly string StylesheetScriptsEnabled = nameof(StylesheetScriptsEnabled);
		public static readonly string ProductArtifactsPath = nameof(ProductArtifactsPath);
		public static readonly string LogDatabaseName = nameof(LogDatabaseName);
		public static readonly string MaintenanceMode = nameof(MaintenanceMode);
		public static readonly string UseActiveDirectoryGroups = nameof(UseActiveDirectoryGroups);
		public static readonly string UseContracts = nameof(UseContracts);
		public static readonly string ProtectedContextValues = nameof(ProtectedContextValues);
		public static readonly string ResubmitContextValuesForActiveMQ = nameof(ResubmitContextValuesForActiveMQ);
		public static readonly string ImLogLocations = nameof(ImLogLocations);
		public static readonly string AvailabilityGroupBackupPath = nameof(AvailabilityGroupBackupPath);
		public static readonly string LogDatabaseRecovery = nameof(LogDatabaseRecovery);
		public static readonly string DatabaseMaintenance = nameof(DatabaseMaintenance);
	}
}
