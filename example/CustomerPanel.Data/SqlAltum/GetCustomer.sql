-- Returns one customer of Altum.
SET ANSI_NULLS ON
GO
SET QUOTED_IDENTIFIER ON
GO
create procedure dbo.GetCustomer @id int
as
select * from dbo.AltumCustomers where Id = @id
GO
