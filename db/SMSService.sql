-- SMSService's schema: the gateway and queue settings that stp_WAMessageUtilGetSMSDetails returns,
-- the three dispatch logs, the broadcast recipients, and the settings for a run on this machine.
CREATE TABLE tblSMSAPISettings (sAPIURL NVARCHAR(500), sMethod NVARCHAR(10), sContentType NVARCHAR(100))
GO
CREATE TABLE tblSMSQueueSettings (sQueuePath NVARCHAR(200))
GO
CREATE TABLE tblPasswordMailerLog (iProductCode INT, sReferenceNo NVARCHAR(12), sPasswordMailerRefNo NVARCHAR(12), sTransactionNo NVARCHAR(70), sApplicationNo NVARCHAR(30), sMessageType NVARCHAR(10), sTemplateCode NVARCHAR(50), sMobileNo NVARCHAR(40), sDispatched NVARCHAR(1))
GO
CREATE TABLE tblPTNMailerLog (iProductCode INT, sReferenceNo NVARCHAR(12), sPasswordMailerRefNo NVARCHAR(12), sTransactionNo NVARCHAR(70), sApplicationNo NVARCHAR(30), sMessageType NVARCHAR(10), sTemplateCode NVARCHAR(50), sMobileNo NVARCHAR(40), sDispatched NVARCHAR(1))
GO
CREATE TABLE tblMessageUtilityMailerLog (sCountMobileNo NVARCHAR(12), sMessageUtilityId NVARCHAR(12), sReferenceNo NVARCHAR(12), sCurProductCode NVARCHAR(12), sReceiverEMailID NVARCHAR(20), sCountEmailId NVARCHAR(5), sMobileNo NVARCHAR(40), sMessageType NVARCHAR(10), sSubject NVARCHAR(50), sMessage VARCHAR(8000), sAttachments NVARCHAR(800), sDispatched NVARCHAR(1), sGeneratingSystemCode NVARCHAR(50))
GO
CREATE TABLE tblBroadcastRecipient (sBroadcastCode NVARCHAR(100), sMobileNo NVARCHAR(40))
GO
CREATE PROCEDURE stp_WAMessageUtilGetSMSDetails AS
SELECT sAPIURL, sMethod, sContentType FROM tblSMSAPISettings;
SELECT sQueuePath FROM tblSMSQueueSettings;
GO
INSERT INTO tblSMSAPISettings (sAPIURL, sMethod, sContentType) VALUES ('http://127.0.0.1:8089/', 'POST', 'application/x-www-form-urlencoded')
GO
INSERT INTO tblSMSQueueSettings (sQueuePath) VALUES ('.\private$\smsqueue')
GO
