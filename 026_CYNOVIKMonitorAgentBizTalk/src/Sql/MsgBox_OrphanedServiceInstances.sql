SELECT [uidInstanceID] FROM [dbo].[Instances] WITH(NOLOCK)
