SELECT H.[Name] AS [Host], H.[Id] AS [HostId], S.[Name] AS [Server], H.[HostType], HI.[Name] AS [Description], H.[HostTracking], HI.[DisableHostInstance], H.[NTGroupName]
FROM [BizTalkMgmtDb].[dbo].[adm_HostInstance] HI WITH(NOLOCK)
JOIN [BizTalkMgmtDb].[dbo].[adm_Server2HostMapping] M WITH(NOLOCK) ON M.[Id] = HI.[Svr2HostMappingId]
JOIN [BizTalkMgmtDb].[dbo].[adm_Server] S WITH(NOLOCK) ON S.[Id] = M.[ServerId]
JOIN [BizTalkMgmtDb].[dbo].[adm_Host] H WITH(NOLOCK) ON H.[Id] = M.[HostId]
