UPDATE [dbo].[dta_ServiceInstances] SET [dtEndTime] = GETUTCDATE() WHERE [uidServiceInstanceId] = @uidServiceInstanceId AND [dtEndTime] IS NULL;
SELECT @@ROWCOUNT
