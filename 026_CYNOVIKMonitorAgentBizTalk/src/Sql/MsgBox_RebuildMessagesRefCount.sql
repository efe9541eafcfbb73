UPDATE [dbo].[Spool] SET [nRefCount] = 0 WHERE [nRefCount] IS NULL OR [nRefCount] < 0
