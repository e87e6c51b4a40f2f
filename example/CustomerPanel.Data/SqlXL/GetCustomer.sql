-- Returns one customer of XL.
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
create procedure dbo.GetCustomer @id int
as
select * from dbo.XLCustomers where Id = @id
GO
