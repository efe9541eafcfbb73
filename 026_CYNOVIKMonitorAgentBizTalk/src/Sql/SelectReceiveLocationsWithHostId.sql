SELECT RL.[Name], RL.[Description], RL.[Disabled], RP.[nTracking], RP.[nApplicationID], RH.[HostId]
FROM [BizTalkMgmtDb].[dbo].[adm_ReceiveLocation] RL WITH(NOLOCK)
JOIN [BizTalkMgmtDb].[dbo].[bts_receiveport] RP WITH(NOLOCK) ON RL.[ReceivePortId] = RP.[nID]
JOIN [BizTalkMgmtDb].[dbo].[adm_ReceiveHandler] RH WITH(NOLOCK) ON RH.[Id] = RL.[ReceiveHandlerId]
