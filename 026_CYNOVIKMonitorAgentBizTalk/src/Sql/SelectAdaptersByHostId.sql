SELECT A.[Id], A.[Name], A.[Comment], 1 AS [Direction], RH.[HostId]
FROM [BizTalkMgmtDb].[dbo].[adm_ReceiveHandler] RH WITH(NOLOCK)
JOIN [BizTalkMgmtDb].[dbo].[adm_Adapter] A WITH(NOLOCK) ON A.[Id] = RH.[AdapterId]
WHERE RH.[HostId] = @hostId
UNION ALL
SELECT A.[Id], A.[Name], A.[Comment], 2 AS [Direction], SH.[HostId]
FROM [BizTalkMgmtDb].[dbo].[adm_SendHandler] SH WITH(NOLOCK)
JOIN [BizTalkMgmtDb].[dbo].[adm_Adapter] A WITH(NOLOCK) ON A.[Id] = SH.[AdapterId]
WHERE SH.[HostId] = @hostId
