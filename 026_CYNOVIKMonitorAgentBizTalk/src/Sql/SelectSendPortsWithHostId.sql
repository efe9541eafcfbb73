SELECT SP.[nvcName], SP.[nvcDescription], SP.[nPortStatus], SP.[nTracking], SPT.[nTransportTypeId] AS [AdapterId], SP.[nApplicationID], SH.[HostId]
FROM [BizTalkMgmtDb].[dbo].[bts_sendport] SP WITH(NOLOCK)
JOIN [BizTalkMgmtDb].[dbo].[bts_sendport_transport] SPT WITH(NOLOCK) ON SPT.[nSendPortID] = SP.[nID] AND SPT.[bIsPrimary] = 1
JOIN [BizTalkMgmtDb].[dbo].[adm_SendHandler] SH WITH(NOLOCK) ON SH.[Id] = SPT.[nSendHandlerID]
