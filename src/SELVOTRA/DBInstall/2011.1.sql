USE [Tax]
GO
UPDATE Version SET Major = 2011, Revision = 1
GO
