/*
 * Creates the alarm database with its two tables and four stored procedures, then writes alarms
 * and prunes old rows through those procedures. CreateDatabase must run before the Write and Clear
 * methods, since they call the procedures it creates. MasterConnectionString is used only to
 * create the database, and ConnectionString is used for everything else. Setup commands go through
 * SQLCmd, which logs and swallows errors so that each step still runs after an earlier one fails.
 * The Write and Clear methods let SQL errors reach the caller.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using SxL.Common;

namespace BRARETIA.SNMPToEWS
{
    public class SetDatabase
    {
        public String ConnectionString { get; set; }
        public String MasterConnectionString { get; set; }

        /// <summary>
        /// The database must exist before its tables. Each script runs as its own batch because
        /// CREATE PROCEDURE must be the first statement in a batch. The procedure scripts carry no
        /// USE, so they are created in the database that ConnectionString opens.
        /// </summary>
        public void CreateDatabase()
        {
            SQLCmd(MasterConnectionString, CreateDB);
            SQLCmd(ConnectionString, SNMPAlarmTable);
            SQLCmd(ConnectionString, EWSAlarmTable);
            SQLCmd(ConnectionString, DropProceduresBeforeCreate);
            SQLCmd(ConnectionString, CreateSetEWSAlarm);
            SQLCmd(ConnectionString, CreateSetSNMPAlarm);
            SQLCmd(ConnectionString, DeleteEwsAlarms);
            SQLCmd(ConnectionString, DeleteSNMPAlarms);
        }

        /// <summary>
        /// Opens a fresh connection per script. Any failure, whether from connecting or from the
        /// SQL, is logged and not rethrown, so CreateDatabase returns normally even when a step
        /// fails.
        /// </summary>
        private void SQLCmd(string ConnectionString, string CreateCmd)
        {
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                SqlCommand cmd = new SqlCommand();
                cmd.CommandText = CreateCmd;
                cmd.CommandType = CommandType.Text;
                cmd.Connection = conn;
                try
                {
                    conn.Open();
                    cmd.ExecuteNonQuery();
                    conn.Close();
                }
                catch (Exception ex) 
                {
                    Logger.LogError("When send SQL command to database:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Runs on the master connection because the target database may not exist yet. The
        /// existence check makes repeated runs leave an existing database alone.
        /// </summary>
        private string CreateDB = @" if not Exists(select 1 from sysdatabases where [name]='" + SnmpManagementProcessor.GetDatabaseName + @"')  
								CREATE DATABASE " + SnmpManagementProcessor.GetDatabaseName + @" ";

        /// <summary>
        /// Created only if absent, so existing rows are kept across runs; Id starts at 10000 and
        /// rises by 1.
        /// </summary>
        private string SNMPAlarmTable = "USE " + SnmpManagementProcessor.GetDatabaseName + @"
if object_id(N'SNMPAlarm',N'U') is null
CREATE TABLE [dbo].[SNMPAlarm](
[Id] int identity(10000,1),
[OID] [varchar](255) NULL,
[SourceIP] [varchar](255) NULL,
[DeviceName] [varchar](255) NULL,
[AlarmText] [varchar](255) NULL,
[TimeOccurence] DateTime NULL,
PRIMARY KEY CLUSTERED
(
	[Id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]";

        /// <summary>
        /// State, Acknowledgeable and Count are NOT NULL. SetEWSAlarm must therefore supply them,
        /// and it sets Count to 1 on insert.
        /// </summary>
        private string EWSAlarmTable = "USE " + SnmpManagementProcessor.GetDatabaseName + @"
if object_id(N'EWSAlarm',N'U') is null
CREATE TABLE [dbo].[EWSAlarm](
[Id] int identity(10000,1),
[SourceName] [varchar](255) NULL,
[Message] [varchar](255) NULL,
[State] INT NOT NULL,
[TimeStampOccurrence] DATETIME NULL,
[TimeStampTransition] DATETIME NULL,
[Acknowledgeable] INT NOT NULL,
[Priority] INT NULL,
[Type] [varchar](255) NULL,
[Count] INT NOT NULL,
PRIMARY KEY CLUSTERED 
(
	[Id] ASC
)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]
) ON [PRIMARY]";

        /// <summary>
        /// Dropping first lets CreateDatabase rerun and replace each procedure body with the
        /// current text, since CREATE PROCEDURE fails if the name already exists.
        /// </summary>
        private string DropProceduresBeforeCreate = @"if (exists (select * from sys.objects where name = 'SetSNMPAlarm'))
drop proc SetSNMPAlarm
if (exists (select * from sys.objects where name = 'SetEWSAlarm'))
drop proc SetEWSAlarm
if (exists (select * from sys.objects where name = 'SetSNMPAlarm'))
drop proc SetSNMPAlarm
if (exists (select * from sys.objects where name = 'DeleteOldSNMPAlarms'))
drop proc DeleteOldSNMPAlarms
if (exists (select * from sys.objects where name = 'DeleteOldEwsAlarms'))
drop proc DeleteOldEwsAlarms
";

        /// <summary>
        /// Upsert keyed on SourceName and Message. A new pair inserts a row with Count 1. A repeat
        /// with State '1' refreshes the occurrence time and adds 1 to Count, so three raises give
        /// one row with Count 3. State '0' only sets State, and any other State leaves an existing
        /// row unchanged. All parameters are varchar, and SQL Server converts them into the INT and
        /// DATETIME columns.
        /// </summary>
        private string CreateSetEWSAlarm = @"
CREATE PROCEDURE [dbo].[SetEWSAlarm] 
	-- Add the parameters for the stored procedure here
	@SourceName  varchar(255),
	@Message  varchar(255),
	@State varchar(255),
	@TimeStampOccurrence varchar(255),
	@TimeStampTransition varchar(255),
	@Acknowledgeable varchar(255),
	@Priority varchar(255),
	@Type varchar(255)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	IF NOT EXISTS (SELECT * FROM [dbo].[EWSAlarm] 
			WHERE [SourceName]= @SourceName and [Message]=@Message)
		BEGIN
		INSERT INTO [dbo].[EWSAlarm]
		   ([SourceName]
		   ,[Message]
		   ,[State]
		   ,[TimeStampOccurrence]
		   ,[TimeStampTransition]
		   ,[Acknowledgeable]
		   ,[Priority]
		   ,[Type]
		   ,[Count]
		   )
		VALUES
			(@SourceName,@Message,@State,@TimeStampOccurrence,@TimeStampTransition,
			@Acknowledgeable,@Priority,@Type,'1')
		END
	
	ELSE
		BEGIN
		---when same alarm recurrence
			IF @State='1'
			BEGIN
				UPDATE [dbo].[EWSAlarm]
				SET [TimeStampOccurrence] = @TimeStampOccurrence,
				[State]=@State,
				[Count]+=1
				WHERE [SourceName]= @SourceName and [Message]=@Message
			END
		---When alarm is acknowledged
			IF @State='0'
			BEGIN
				UPDATE [dbo].[EWSAlarm]
				SET [State]=@State
				WHERE [SourceName]= @SourceName and [Message]=@Message
			END
		END	
END
";

        /// <summary>
        /// Appends one row per call with no duplicate check, so each stored binding becomes its own
        /// row.
        /// </summary>
        private string CreateSetSNMPAlarm = @"
CREATE PROCEDURE [dbo].[SetSNMPAlarm] 
	-- Add the parameters for the stored procedure here
	@OID varchar(255),
	@SourceIP varchar(255),
	@DeviceName varchar(255),
	@AlarmText varchar(255),
	@TimeOccurence varchar(255)
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	-- Insert statements for procedure here
	INSERT INTO [dbo].[SNMPAlarm]
		   ([OID]
		   ,[SourceIP]
		   ,[DeviceName]
		   ,[AlarmText]
		   ,[TimeOccurence])
	 VALUES
		   (@OID,@SourceIP,@DeviceName,@AlarmText,@TimeOccurence)
END

";

        private string DeleteEwsAlarms = @"CREATE PROCEDURE [dbo].[DeleteOldEwsAlarms] 
	-- Add the parameters for the stored procedure here
	@Days int
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	DELETE FROM [" + SnmpManagementProcessor.GetDatabaseName + @"].[dbo].[EWSAlarm]
WHERE TimeStampOccurrence  < DATEADD(Day, -@Days, GETDATE())


END";

        /// <summary>
        /// Same rule as DeleteOldEwsAlarms, applied to SNMPAlarm.TimeOccurence.
        /// </summary>
        private string DeleteSNMPAlarms = @"CREATE PROCEDURE [dbo].[DeleteOldSNMPAlarms] 
	-- Add the parameters for the stored procedure here
	@Days int
AS
BEGIN
	-- SET NOCOUNT ON added to prevent extra result sets from
	-- interfering with SELECT statements.
	SET NOCOUNT ON;

	DELETE FROM [" + SnmpManagementProcessor.GetDatabaseName + @"].[dbo].[SNMPAlarm]
WHERE TimeOccurence  < DATEADD(Day, -@Days, GETDATE())


END";

        /// <summary>
        /// Calls SetEWSAlarm by its three-part name, so it resolves in the alarm database whatever
        /// the connection's default is. Times are sent as text to the second, dropping fractions.
        /// Errors from opening or executing are not caught here.
        /// </summary>
        public void WriteEWSAlarm(Ews.Server.Contract.AlarmEventsType AlarmEvent)
        {
            string cmdText = SnmpManagementProcessor.GetDatabaseName + ".dbo.SetEWSAlarm";
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(cmdText, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@SourceName", SqlDbType.VarChar, 255).Value = AlarmEvent.SourceName;
                cmd.Parameters.Add("Message", SqlDbType.VarChar, 255).Value = AlarmEvent.Message;
                cmd.Parameters.Add("State", SqlDbType.VarChar, 255).Value = AlarmEvent.State;
                cmd.Parameters.Add("TimeStampOccurrence", SqlDbType.VarChar, 255).Value = AlarmEvent.TimeStampOccurrence.ToString("yyyy-MM-dd HH:mm:ss");
                cmd.Parameters.Add("TimeStampTransition", SqlDbType.VarChar, 255).Value = AlarmEvent.TimeStampTransition.ToString("yyyy-MM-dd HH:mm:ss");
                cmd.Parameters.Add("Acknowledgeable", SqlDbType.VarChar, 255).Value = AlarmEvent.Acknowledgeable;
                cmd.Parameters.Add("Priority", SqlDbType.VarChar, 255).Value = AlarmEvent.Priority;
                cmd.Parameters.Add("Type", SqlDbType.VarChar, 255).Value = AlarmEvent.Type;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        public void WriteSNMPAlarm(SNMPAlarm AlarmEvent)
        {
            string cmdText = SnmpManagementProcessor.GetDatabaseName + ".dbo.SetSNMPAlarm";
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(cmdText, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@OID", SqlDbType.VarChar, 255).Value = AlarmEvent.OID;
                cmd.Parameters.Add("@SourceIP", SqlDbType.VarChar, 255).Value = AlarmEvent.Source;
                // DeviceName is the SourceName of the first configured device whose SourceIP
                // equals the alarm's Source. It falls back to the Source text itself when no
                // device matches or the match has a null SourceName.
                cmd.Parameters.Add("@DeviceName", SqlDbType.VarChar, 255).Value = SnmpManagementProcessor.DeviceList.FirstOrDefault(x => x.SourceIP == AlarmEvent.Source)?.SourceName ?? AlarmEvent.Source;
                cmd.Parameters.Add("@AlarmText", SqlDbType.VarChar, 255).Value = AlarmEvent.AlarmText;
                cmd.Parameters.Add("@TimeOccurence", SqlDbType.VarChar, 255).Value = AlarmEvent.TimeOccurence.ToString("yyyy-MM-dd HH:mm:ss");
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Removes SNMPAlarm rows through DeleteOldSNMPAlarms; Days 0 removes every row dated
        /// before the current server time.
        /// </summary>
        public void ClearOldSNMPAlarms(int Days)
        {
            string commandText = SnmpManagementProcessor.GetDatabaseName + ".dbo.DeleteOldSNMPAlarms";
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(commandText, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@Days", SqlDbType.Int).Value = Days;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }

        /// <summary>
        /// Works like ClearOldSNMPAlarms, but on the EWSAlarm table, comparing TimeStampOccurrence.
        /// </summary>
        public void ClearOldEWSAlarms(int Days)
        {
            string commandText = SnmpManagementProcessor.GetDatabaseName + ".dbo.DeleteOldEwsAlarms";
            using (SqlConnection conn = new SqlConnection(ConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(commandText, conn);
                cmd.CommandType = CommandType.StoredProcedure;
                cmd.Parameters.Add("@Days", SqlDbType.Int).Value = Days;
                cmd.ExecuteNonQuery();
                conn.Close();
            }
        }
    }
}
