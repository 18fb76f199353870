-- First start of a new settings database, run by Startup right after the Initial migration.
-- Company 1 (its users are employees), its first yard, whose weighing database is yard.db beside the
-- program, a first administrator (admin@pelrario.local / admin: the plain password is encrypted at
-- the first login) and the default UI scripts. One batch: the runner splits the file on the batch word.
INSERT INTO [ixdeRo_Companies] ([RecordCreated], [RecordDeleted], [Name], [APIAccess])
VALUES (GETUTCDATE(), 0, N'PelraRio', 1);

INSERT INTO [ixdeRo_Locations] ([RecordCreated], [RecordDeleted], [CompanyID], [RefNo], [Name], [ConnString], [iW8Type])
VALUES (GETUTCDATE(), 0, 1, 1, N'Yard 1', N'Data Source=yard.db', 0);

INSERT INTO [ixdeRo_Users] ([RecordCreated], [RecordDeleted], [RefNo], [Email], [Password], [FirstName], [LastName], [CompanyID], [MobileDeliveryEnabled])
VALUES (GETUTCDATE(), 0, 1, N'admin@pelrario.local', N'admin', N'First', N'Administrator', 1, 0);

INSERT INTO [ixdeRo_UserSettings] ([RecordCreated], [RecordDeleted], [UserID], [DefaultCompanyId], [DefaultLocationId])
VALUES (GETUTCDATE(), 0, 1, 1, 1);

INSERT INTO [ixdeRo_UserCompanies] ([RecordCreated], [RecordDeleted], [UserID], [CompanyID])
VALUES (GETUTCDATE(), 0, 1, 1);

INSERT INTO [ixdeRo_UserLocations] ([RecordCreated], [RecordDeleted], [UserID], [LocationID])
VALUES (GETUTCDATE(), 0, 1, 1);

INSERT INTO [ixdeRo_Scripts] ([RecordCreated], [RecordDeleted], [ScriptKey], [Script])
VALUES (GETUTCDATE(), 0, N'default-script', N'{}'), (GETUTCDATE(), 0, N'default-portal-script', N'{}');
