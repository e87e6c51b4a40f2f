-- Name of one customer of XL.
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
CREATE FUNCTION dbo.CustomerName (@id int) returns nvarchar(100)
as
begin
  return (select Name from dbo.XLCustomers where Id = @id)
end
GO
