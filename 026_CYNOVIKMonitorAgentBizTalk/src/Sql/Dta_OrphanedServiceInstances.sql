SELECT [uidServiceInstanceId] FROM [dbo].[dta_ServiceInstances] WITH(NOLOCK) WHERE [dtEndTime] IS NULL
