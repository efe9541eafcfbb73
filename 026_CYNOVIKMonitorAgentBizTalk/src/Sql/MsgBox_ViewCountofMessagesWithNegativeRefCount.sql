SELECT COUNT(*) FROM [dbo].[Spool] WITH(NOLOCK) WHERE [nRefCount] < 0
