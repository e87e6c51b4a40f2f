-- Loads every translation into the Altum database.
EXEC dbo.HandleTranslations N'pl', N'xml_0'
GO
EXEC dbo.HandleTranslations N'en', N'xml_1'
GO
EXEC dbo.HandleTranslations N'fr', N'xml_2'
GO
EXEC dbo.HandleTranslations N'de', N'xml_3'
GO
EXEC dbo.HandleTranslations N'es', N'xml_4'
GO
