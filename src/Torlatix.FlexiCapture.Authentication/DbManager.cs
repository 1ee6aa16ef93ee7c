using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Data.SqlClient;
using System.Data.OracleClient;
using System.Security.Cryptography;
using System.Data.Common;
using System.Configuration;
using Microsoft.Win32;
using System.Web.Configuration;
using System.IO;
using System.Web.Management;


namespace Torlatix.FlexiCapture
{
	/// <summary>
	/// User password info
	/// </summary>
	public struct UserPasswordInfo
	{
		/// <summary>
		/// User name
		/// </summary>
		public string UserName { get; set; }
		/// <summary>
		/// Password hash
		/// </summary>
		public string PasswordHash { get; set; }

		/// <summary>
		/// Is user required to reset password before login
		/// </summary>
		public bool ResetPassword { get; set; }
	};

	/// <summary>
	/// Detailed user info
	/// </summary>
	public struct UserInfo
	{
		/// <summary>
		/// User name
		/// </summary>
		public string UserName { get; set; }

		/// <summary>
		/// User's full name
		/// </summary>
		public string FullName { get; set; }

		/// <summary>
		/// Email address
		/// </summary>
		public string Email { get; set; }
	};

	/// <summary>
	/// Description of the request to grant permissions
	/// </summary>
	public struct PermissionRequestInfo
	{
		/// <summary>
		/// Request creation date
		/// </summary>
		public DateTime CreationDate { get; set; }

		/// <summary>
		/// Request text (message from user)
		/// </summary>
		public string Text { get; set; }

		/// <summary>
		/// Date when request was processed by administrator
		/// </summary>
		public DateTime ProcessedDate { get; set; }

		/// <summary>
		/// Is request already processed?
		/// </summary>
		public bool IsProcessed { get { return ProcessedDate != DateTime.MinValue; } }
	};

	/// <summary>
	/// User role
	/// </summary>
	public struct UserRolePermission
	{
        /// <summary>
        /// Role type
        /// </summary>
        public int RoleType { get; set; }

        /// <summary>
        /// FlexiCapture project name. 
        /// </summary>
        public string ProjectName { get; set; }

        /// <summary>
        /// Name of batch types available for the user/role. Can be empty.
        /// </summary>
        public string BatchTypeName { get; set; }
	};

	/// <summary>
	/// Opens a connection for the length of a using block and closes it on dispose. A failed open
	/// is swallowed and shows only as IsOpen being false.
	/// </summary>
	public class ConnectionHandler : IDisposable
	{
		DbConnection connection;

		/// <summary>
		/// Is the link to the database is opened?
		/// </summary>
		public bool IsOpen { get; private set; }

		/// <summary>
		/// Creates a new link
		/// </summary>
		/// <param name="conn">link to the database</param>
		public ConnectionHandler(DbConnection conn)
		{
			connection = conn;
			if (connection == null)
				IsOpen = false;
			else
			{
				try
				{
					// An already open connection is not reopened, but Dispose still closes it, so
					// a nested handler closes the shared connection when the inner one ends.
					if (connection.State != ConnectionState.Open)
						connection.Open();
					IsOpen = true;
				}
				catch (System.Exception)
				{
					IsOpen = false;
				}
			}
		}

		~ConnectionHandler()
		{
			Dispose();
		}

		/// <summary>
		/// Closes the link
		/// </summary>
		public void Dispose()
		{
			if (connection != null && connection.State == ConnectionState.Open)
				connection.Close();
			GC.SuppressFinalize(this);
		}
	}

	/// <summary>
	/// Class for working with a database.
	/// </summary>
	public class DBManager
	{

		/// <summary>
		/// Supported types of databases
		/// </summary>
		public enum SupportedSQLType
		{
			MsSql = 1,
			Oracle = 2,
		};

		/// <summary>
		/// Matched case-insensitively anywhere in the connection string to choose Oracle.
		/// </summary>
		const string NameOracleProvaiderInConnectionString = "OraOLEDB.Oracle";
		const char TokenSeparator = ';';
		const string ProviderToken = "Provider";

		/// <summary>
		/// Tokens containing any of these names (or Provider) are removed before the string is
		/// given to the SqlClient or OracleClient connection.
		/// </summary>
		const string PLSQLRSetToken = "PLSQLRSet";
		const string NDatatypeToken = "NDatatype";
		const string SPPrmsLOBToken = "SPPrmsLOB";
		const string DataSourceToken = "Data Source";

		const string ValuesSeparator = "=";

		public string ConnectionString { get; private set; }
		public DbConnection Connection { get; private set; }

		public SupportedSQLType SqlType { get; private set; }

		const string aesKey = @"AES_KEY_PLACEHOLDER";

		/// <summary>
		/// Initializes parameters for access to the database
		/// </summary>
		/// <returns>true if the initialization is successful, otherwise false</returns>
		public bool Initialize()
		{
			// Only checks that the database can be opened; the connection is closed again and each
			// later call reopens it through ConnectionHandler. Returns false when no connection
			// string is found or the open fails.
			initConnectionParameters();
			if (string.IsNullOrEmpty(ConnectionString))
				return false;

			Connection = createDbConnection();

			bool ret = false;
			try
			{
				Connection.Open();
				ret = true;
			}
			catch (Exception)
			{
				ret = false;
			}
			finally
			{
				if (Connection.State == ConnectionState.Open)
					Connection.Close();
			}

			return ret;
		}

        /// <summary>
        /// Hashing a string
        /// </summary>
        /// <param name="password">Source string</param>
        /// <returns>Hash</returns>
		public static string GetPasswordHash(string password)
		{
			// The hash is SHA-1 over the UTF-16 little-endian bytes, written as upper-case hex
			// without dashes, so it is always 40 characters. Stored hashes must use the same
			// encoding. A null password throws.
			var hashSrc = Encoding.Unicode.GetBytes(password);

			//hashing string
			var hash = new SHA1CryptoServiceProvider();

			//converting to string
			string str = BitConverter.ToString(hash.ComputeHash(hashSrc)).Replace("-", "");

			return str;
		}

		/// <summary>
		/// Получить список паролей пользователя (первый пароль - актуален, остальные устарели)
		/// </summary>
        /// <param name="userName">User name</param>
		/// <param name="userPasswordInfo">Список паролей пользователя (первый пароль - актуален, остальные устарели)</param>
		public void GetUserPasswords(string userName, out List<UserPasswordInfo> userPasswordInfo)
		{
			// Stays empty when the procedure returns no rows.
			userPasswordInfo = new List<UserPasswordInfo>();

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("User_GetUserPasswordHash");

				addParameter(command, "@userName", userName);
				addOracleCursorParameter(command);

				var reader = command.ExecuteReader();

				while(reader.Read())
				{
					// Ignore the Email field reader.GetValue(3) - Email

					UserPasswordInfo info = new UserPasswordInfo();

					info.UserName = reader.GetString(0);
					// A NULL hash becomes an empty string. The ResetPassword column is read as
					// Int32 on Oracle and as a byte on SQL Server, so the column types must fit
					// those readers.
					info.PasswordHash = getSafeStringField(reader, 1);

					// Oracle datatype for ResetPassword is NUMBER(1) with values: 0 - false, 1 - true
					if(SqlType == SupportedSQLType.Oracle)
						info.ResetPassword = reader.GetInt32(2) != 0;
					else
						info.ResetPassword = reader.GetByte(2) != 0;
					
					userPasswordInfo.Add(info);
				}

				reader.Close();
			}
		}

		/// <summary>
		/// Create a new user
		/// </summary>
        /// <param name="userName">User name</param>
		/// <param name="password">User password</param>
		/// <param name="email">User's email address</param>
		/// <returns>New user ID in the database</returns>
		public int CreateUser(string userName, string password, string email)
		{
			using(new ConnectionHandler(Connection))
			{
				// Only the hash is sent; the plain password never goes into a parameter.
				string passwordHash = GetPasswordHash(password);

				var command = createCommand("User_AddWithPassword");
				var returnParam = addReturnParameter(command);
				addParameter(command, "@name", userName);
				addParameter(command, "@passwordHash", passwordHash);
				addParameter(command, "@email", email);

				command.ExecuteNonQuery();
				// The procedure's return value is the new ID; the cast expects an int, so a NULL
				// return throws.
				return (int)returnParam.Value;
			}
		}

		/// <summary>
		/// Searching for the user ID by username
		/// </summary>
        /// <param name="userName">User name</param>
		/// <returns>User ID</returns>
		public int FindUser(string userName)
		{
			// With no connection (Initialize not run, or no connection string) this yields 0,
			// which callers treat as no such user.
			if(Connection == null)
				return 0;

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("User_Find");
				var returnParam = addReturnParameter(command);
				addParameter(command, "@userName", userName);

				command.ExecuteNonQuery();
				// Callers treat 0 or less as not found.
				return (int)returnParam.Value;
			}
		}

		/// <summary>
		/// Updating information on user
		/// </summary>
		/// <param name="userId">User ID</param>
        /// <param name="userName">User name</param>
		/// <param name="fullName">User's full name</param>
		/// <param name="email">User's email</param>
		public void UpdateUser(int userId, string userName, string fullName, string email)
		{
			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("User_Update");
				addParameter(command, "@userId", userId);
				addParameter(command, "@name", userName);
				addParameter(command, "@fullName", fullName);
				addParameter(command, "@email", email);

				command.ExecuteNonQuery();
			}
		}

		/// <summary>
		/// Changing the user password
		/// </summary>
        /// <param name="userName">User name</param>
		/// <param name="oldPassword">Old password</param>
		/// <param name="newPassword">New password</param>
		/// <returns>true if successful; otherwise false</returns>
		public bool ChangePassword(string userName, string oldPassword, string newPassword)
		{
			using(new ConnectionHandler(Connection))
			{
				string oldPasswordHash = GetPasswordHash(oldPassword);
				string newPasswordHash = GetPasswordHash(newPassword);

				var command = createCommand("User_ChangePassword");
				var returnParam = addReturnParameter(command);
				addParameter(command, "@userName", userName);
				addParameter(command, "@oldPasswordHash", oldPasswordHash);
				addParameter(command, "@newPasswordHash", newPasswordHash);

				command.ExecuteNonQuery();
				// Only a positive return value counts as success.
				return (int)returnParam.Value > 0;
			}
		}

		/// <summary>
		/// Getting extended info about user
		/// </summary>
		/// <param name="userId">User ID</param>
		/// <returns>User info</returns>
		public UserInfo GetUser(int userId)
		{
			UserInfo userInfo = new UserInfo();

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("User_Get");
				
				addParameter(command, "@userId", userId);
				addParameter(command, "@onlyUsers", 1);
				addOracleCursorParameter(command);

				var reader = command.ExecuteReader();
				// Only the first row is used; with no rows the fields stay null, not empty
				// strings.
				if(reader.Read())
				{
					// Column positions 1, 3 and 5 must match the procedure's result set.
					userInfo.UserName = getSafeStringField(reader, 1);
					userInfo.FullName = getSafeStringField(reader, 3);
					userInfo.Email = getSafeStringField(reader, 5);
				}
				reader.Close();

				return userInfo;
			}
		}

        /// <summary>
        /// Getting extended info about user
        /// </summary>
        /// <param name="userName">User name</param>
        /// <returns>User info</returns>
		public UserInfo GetUser(string userName)
		{
			// An unknown name gives ID 0, and the lookup is still run with 0.
			var userId = FindUser(userName);
			return GetUser(userId);
		}

		/// <summary>
		/// User is sending a request for permissions 
		/// </summary>
        /// <param name="userName">User name</param>
		/// <param name="requestText">CCommentary for the request (the reason for the request, the situation...)</param>
		/// <returns>true, if request is successfully created</returns>
		public bool CreatePermissionRequest(string userName, string requestText)
		{
			int userId = FindUser(userName);

			// 0 or less from FindUser means no such user or no connection.
			if(userId <= 0)
				return false;

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("PermissionsRequest_Add");
				addParameter(command, "@principalId", userId);
				addParameter(command, "@comment", requestText);

				command.ExecuteNonQuery();

				// Returns true whenever the call completes without throwing.
				return true;
			}
		}

		/// <summary>
		/// Getting information about user's requests for permissions
		/// </summary>
		/// <param name="userName">User name</param>
		/// <returns>Permission requests of this user</returns>
		public PermissionRequestInfo[] GetUserRequests(string userName)
		{
			int userId = FindUser(userName);

			if(userId <= 0)
				return new PermissionRequestInfo[0];

			List<PermissionRequestInfo> requests = new List<PermissionRequestInfo>();

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("PermissionsRequest_Get");
				addParameter(command, "@principalId", userId);
				addOracleCursorParameter(command);

				var reader = command.ExecuteReader();

				while(reader.Read())
				{
					PermissionRequestInfo request = new PermissionRequestInfo();

					// Text of the request
					request.Text = reader.GetString(3);
					// request date
					request.CreationDate = reader.GetDateTime(4);
					// A NULL processing date becomes DateTime.MinValue, which IsProcessed reads as
					// not yet processed.
					request.ProcessedDate = getSafeDateField(reader, 5);

					requests.Add(request);
				}

				reader.Close();

				return requests.ToArray();
			}
		}

		/// <summary>
		/// Getting permissions of a user or his/her roles
		/// </summary>
        /// <param name="userName">User name</param>
		/// <returns>Rights of the user, as well as rights of his/her roles</returns>
		public UserRolePermission[] GetUserPermissions(string userName)
		{
			int userId = FindUser(userName);
			if(userId <= 0)
				return new UserRolePermission[0];

			List<UserRolePermission> ret = new List<UserRolePermission>();

			using(new ConnectionHandler(Connection))
			{
				var command = createCommand("UserRolePermission_Get");
				addParameter(command, "@userId", userId);
				addOracleCursorParameter(command);

				var reader = command.ExecuteReader();

				while(reader.Read())
				{
					UserRolePermission userRole = new UserRolePermission();

					// RoleType is read directly, so a NULL there throws; the name columns map NULL
					// to empty.
					userRole.RoleType = reader.GetInt32(0);
					userRole.ProjectName = getSafeStringField(reader, 3);
                    userRole.BatchTypeName = getSafeStringField(reader, 4);
					
					ret.Add(userRole);
				}

				reader.Close();

				return ret.ToArray();
			}
		}

		private void initConnectionParameters()
		{
			string connectionOption = string.Empty;

			// web.config takes precedence over the registry; both sources have their password
			// decrypted before they are returned here.
			connectionOption = getConnectionStringFromWebConfig();

			if(string.IsNullOrEmpty(connectionOption))
				connectionOption = getConnectionStringFromRegistry();

			if(string.IsNullOrEmpty(connectionOption))
				return;


			// Example: "Provider=OraOLEDB.Oracle;Data Source=X;PLSQLRSet=1" selects Oracle and
			// leaves ConnectionString as "Data Source=X".
			if(connectionOption.ToUpper().Contains(NameOracleProvaiderInConnectionString.ToUpper()))
				SqlType = SupportedSQLType.Oracle;
			else
				SqlType = SupportedSQLType.MsSql;

			string[] tokens = connectionOption.Split(TokenSeparator);
			var stringBuilder = new StringBuilder();
			foreach(string token in tokens)
			{
				// A token is dropped if these names appear anywhere in it, case-sensitively. The
				// split here is a plain ';' split that ignores quotes.
				if(!token.Contains(ProviderToken) && !token.Contains(PLSQLRSetToken) && !token.Contains(NDatatypeToken) && !token.Contains(SPPrmsLOBToken))
				{
					stringBuilder.Append(((stringBuilder.Length == 0) ? string.Empty : TokenSeparator.ToString()));
					stringBuilder.Append(token);
				}
			}

			ConnectionString = stringBuilder.ToString();
		}

		private string getConnectionStringFromWebConfig()
		{
			// A missing entry yields an empty string so the registry is tried next.
			System.Configuration.Configuration rootWebConfigFC = WebConfigurationManager.OpenWebConfiguration(@"/FlexiCapture11/Server");

			// Fait un get de la connectionString en premier
			if(rootWebConfigFC.ConnectionStrings.ConnectionStrings["FlexiCapture11ConnectionString"] == null)
				return string.Empty;

			string cnn = rootWebConfigFC.ConnectionStrings.ConnectionStrings["FlexiCapture11ConnectionString"].ConnectionString;

			return convertConnectionStringPassword(cnn);
		}

		private string getConnectionStringFromRegistry()
		{
			string ret = "";
			// The Wow6432Node path is tried first, then the native path.
			RegistryKey regKey = Registry.LocalMachine.OpenSubKey(@"Software\Wow6432Node\TORLATIX\FlexiCapture\11.0\WebServices");

			// there is no need to search for subkey with instancename, because in WebService instances are not supported
			if(regKey == null)
				regKey = Registry.LocalMachine.OpenSubKey(@"Software\TORLATIX\FlexiCapture\11.0\WebServices", false);

			if(regKey == null)
				return "";

			object rkObject = regKey.GetValue("DBConnectionString");
			if(rkObject == null)
				return "";
			ret = convertConnectionStringPassword(rkObject.ToString());
			return ret;
		}

		/// <summary>
		/// Quoting string when needed (when there are prohibited characters in string)
		/// </summary>
		/// <param name="src">Source string</param>
		/// <param name="prohibitedSymbols">Array of prohibited characters</param>
		/// <param name="quoteChar">Quoting symbol (e.x. ")</param>
		private string quoteString(string src, char[] prohibitedSymbols, char quoteChar)
		{
			// Quotes only when needed. With '"': a;b becomes "a;b" and say"x becomes "say""x".
			if(src.IndexOfAny(prohibitedSymbols) == -1 && !src.Contains(quoteChar))
				return src;

			//quoting quote characters
			src = src.Replace(new string(quoteChar, 1), new string(quoteChar, 2));

			//adding qoutes
			src = quoteChar + src + quoteChar;
			return src;
		}

		/// <summary>
		///  Unquotes string if needed
		/// </summary>
		/// <param name="src">Source string</param>
		/// <param name="quoteChar">Quoting symbol (e.x. ")</param>
		private string unquoteString(string src, char quoteChar)
		{
			if(string.IsNullOrEmpty(src) || src[0] != quoteChar)
				return src;

			// The first and last characters are removed without checking the last one: "a""b"
			// becomes a"b, and a single quote character alone throws.
			src = src.Substring(1, src.Length - 2);

			//unquoting quotes characters
			src = src.Replace(new string(quoteChar, 2), new string(quoteChar, 1));

			return src;
		}

		/// <summary>
		/// Splits string at separator if it is not in quotes
		/// </summary>
		/// <param name="src">Source string</param>
		/// <param name="separator">Separator</param>
		/// <param name="quoteSymbol">Quoting symbol</param>
		/// <param name="result">List of strings after splitting</param>
		/// <returns>True if success</returns>
		private bool splitStringWithQuotes(string src, char separator, char quoteSymbol, List<string> result)
		{
			//Serial no. of handled character
			int i = 0;
			//Where current token begins
			int startIndex = 0;
			bool isQuoteOpen = false;

			char[] symbols = { separator, quoteSymbol };
			result.Clear();

			//while symbols not ended
			while(i < src.Length)
			{
				//Search for special characters (separator or quotes)
				i = src.IndexOfAny(symbols, i);

				//no more special characters
				if(i == -1)
				{
					if(isQuoteOpen)
						//UnclosedQuotes
						return false;
					else
					{
						//adding last token
						result.Add(src.Substring(startIndex));
						return true;
					}
				}

				//quote
				if(src[i] == quoteSymbol)
				{
					if(isQuoteOpen)
					{
						//two quotes together
						if(i != src.Length - 1 && src[i + 1] == quoteSymbol)
						{
							// A doubled quote inside quotes is an escaped quote and does not close
							// the quote.
							i += 2; //skip 2 quotes
						}
						//just one quote
						else
						{
							isQuoteOpen = false;

							i++; //skip quote
							                                    
							// A closing quote at the very end adds the last token here, because
							// the loop then ends without reaching the -1 branch.
							if(i == src.Length)
								//end of string
								result.Add(src.Substring(startIndex, i - startIndex)); // adding token
							else
							if(src[i] != separator)
								//WrongToken
								return false;
						}
					}
					else
					{
						//UnclosedQuotes
						isQuoteOpen = true;

						i++; //skip 
					}
				}

				else if(isQuoteOpen)
					i++; //Ignore any chacters in quotes (because separactors, delim characters and quotes are ignored)

				else
				{
					result.Add(src.Substring(startIndex, i - startIndex));
					i++;//skip separator
					startIndex = i;
				}
			}

			// A trailing separator ends the loop with no final token, so an empty one is added:
			// "a;" gives [a, ""]. An empty source gives an empty list.
			if(!string.IsNullOrEmpty(src) && src.Last() == separator)
				result.Add("");

			return true;
		}

		/// <summary>
		/// Input that is not Base64 or fails to decrypt is returned unchanged, so plain-text
		/// passwords pass through. An empty string stays empty.
		/// </summary>
		private static string decryptAES(string str)
		{
			string result = str;
			if(str.Length > 0)
			{
				try
				{
					var stream = doDecryptAES(Convert.FromBase64String(str), aesKey);
					var sr = new StreamReader(stream);

					// Padding and key errors appear here while the stream is read, still inside
					// the try.
					result = sr.ReadToEnd();

					stream.Close();
					stream.Dispose();

					sr.Close();
					sr.Dispose();
				}
				catch(FormatException)
				{
					//Not encrypted
					return str;
				}
				catch(CryptographicException)
				{
					//Not encrypted
					return str;
				}
			}

			return result;
		}

		private static CryptoStream doDecryptAES(Byte[] value, string key)
		{
			SymmetricAlgorithm mCSP = Rijndael.Create();

			// The key is the MD5 of the key string's UTF-8 bytes (16 bytes, so AES-128), and the
			// IV is 16 zero bytes. Stored values must be encrypted with the same derivation.
			ICryptoTransform ct = mCSP.CreateDecryptor((new MD5CryptoServiceProvider()).ComputeHash(ASCIIEncoding.UTF8.GetBytes(key)), new byte[16]);
			MemoryStream ms = new MemoryStream(value);
			return new CryptoStream(ms, ct, CryptoStreamMode.Read);
		}

		/// <summary>
		/// Decript password in FlexiCapture
		/// </summary>
		/// <param name="src">FlexiCapture connection string</param>
		/// <returns>Connection string with decrypted password</returns>
		private string convertConnectionStringPassword(string src)
		{
			//  Quote character
			//  ' - for unquoted string
			char[] prohibitedSymbols = { '"', ';' };
			// Only tokens that start exactly with "Password=" (case-sensitive, no leading space)
			// are decrypted. The result is re-quoted when needed, so a password p;w becomes
			// Password="p;w". Other tokens are joined back unchanged. If the split fails, the
			// whole string is returned as is.
			List<string> tokens = new List<string>();
			StringBuilder stringBuilder = new StringBuilder();
			int i;

			//try to split src string with ';' separator
			if(!splitStringWithQuotes(src, ';', '"', tokens))
				return src;

			//if no errors in string
			for(i = 0; i < tokens.Count; i++)
			{
				//if token is password
				if(tokens[i].IndexOf("Password=") == 0)
				{
					//"unquoting" encrypted password
					string encryptedPassword = unquoteString(tokens[i].Substring("Password=".Length), '"');

					//decrypting                  
					string decryptedPassword = decryptAES(encryptedPassword);

					//encoding decripted password and adding to token list
					tokens[i] = "Password=" + quoteString(decryptedPassword, prohibitedSymbols, '"');
				}

				// Добавить разделитель
				if(stringBuilder.Length != 0)
					stringBuilder.Append(';');

				// Добавить подстроку
				stringBuilder.Append(tokens[i]);
			}

			return stringBuilder.ToString();
		}

		/// <summary>
		/// Creates a database link. This method considers the type of database.
		/// </summary>
		/// <returns>Database connection</returns>
		private DbConnection createDbConnection()
		{
			DbConnection ret;
			if(SqlType == SupportedSQLType.MsSql)
			{
				ret = new SqlConnection();
				ret.ConnectionString = ConnectionString;
				return ret;
			}
			else
			{
				DbConnection con = new OracleConnection();
				con.ConnectionString = ConnectionString;
				return con;
			}
		}

		/// <summary>
		/// Creates a command to according to the type of the reference database  
		/// </summary>
		/// <param name="procedureName">The procedure name.</param>
		/// <returns>Database command</returns>
		private DbCommand createCommand(string procedureName)
		{
			// Every type other than MsSql gets Oracle objects. The casts require Connection to
			// have been built by createDbConnection for the same SqlType.
			if(SqlType == SupportedSQLType.MsSql)
			{
				SqlCommand cmd = new SqlCommand();
				cmd.Connection = (SqlConnection)Connection;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = procedureName;
				return cmd;
			}
			else
			{
				OracleCommand cmd = new OracleCommand();
				cmd.Connection = (OracleConnection)Connection;
				cmd.CommandType = CommandType.StoredProcedure;
				cmd.CommandText = procedureName;
				return cmd;
			}
		}

		/// <summary>
		/// Adds a return parameter to a command.
		/// </summary>
		/// <param name="command">The command.</param>
		private DbParameter addReturnParameter(DbCommand command)
		{
			if(SqlType == SupportedSQLType.MsSql)
			{
				SqlParameter parameter = new SqlParameter("@return", SqlDbType.Int);
				parameter.Direction = ParameterDirection.ReturnValue;
				command.Parameters.Add(parameter);
				return parameter;
			}
			else
			{
				// The Oracle return parameter is named without the v_ prefix because it does not
				// go through prepareOracleParameterName.
				OracleParameter parameter = new OracleParameter("return", OracleType.Int32);
				parameter.Direction = ParameterDirection.ReturnValue;
				command.Parameters.Add(parameter);
				return parameter;
			}
		}

		/// <summary>
		/// Преобразует имя обычного параметра SQl в имя объектного параметра SQL.
		/// </summary>
		/// <param name="name">Имя Обычного параметра SQl</param>
		/// <returns>Имя объектного параметра SQL</returns>
		public static string prepareOracleParameterName(string name)
		{
			// Example: "@userName" becomes "v_userName", so the Oracle procedures must use that
			// naming.
			return "v_" + name.Replace("@", "");
		}

		/// <summary>
		/// Adds a parameter for query
		/// </summary>
		/// <param name="command">Command</param>
        /// <param name="parameterName">Parameter name</param>
		/// <param name="value">Parameter value</param>
		private void addParameter(DbCommand command, string parameterName, object value)
		{
			if(SqlType == SupportedSQLType.MsSql)
			{
				command.Parameters.Add(new SqlParameter(parameterName, value));
			}
			else
			{
				command.Parameters.Add(new OracleParameter(prepareOracleParameterName(parameterName), value));
			}
		}

		/// <summary>
		/// The safe obtaining the string field from request results. 
		/// </summary>
		/// <param name="reader">Query result</param>
		/// <param name="fieldIndex">Field serial no.</param>
		/// <returns>Value</returns>
		private string getSafeStringField(DbDataReader reader, int fieldIndex)
		{
			// NULL is returned as an empty string, so callers cannot tell NULL from empty.
			if(reader.IsDBNull(fieldIndex))
				return string.Empty;
			return reader.GetString(fieldIndex);
		}

		/// <summary>
		/// The safe obtaining the date field from request results.
		/// </summary>
		/// <param name="reader">Query result</param>
		/// <param name="fieldIndex">Field serial no.</param>
		/// <returns>Value</returns>
		private DateTime getSafeDateField(DbDataReader reader, int fieldIndex)
		{
			if(reader.IsDBNull(fieldIndex))
				return DateTime.MinValue;
			return reader.GetDateTime(fieldIndex);
		}

		/// <summary>
		/// Adding cursor parameter for Oracle queries. Does nothing for MS SQL.
		/// </summary>
		/// <param name="command">Command</param>
		private void addOracleCursorParameter(DbCommand command)
		{
			if(SqlType == SupportedSQLType.Oracle)
			{
				// Oracle procedures return their rows through an output cursor named rc, which
				// ExecuteReader reads. SQL Server returns the result set directly.
				var outputParam = new OracleParameter("rc", OracleType.Cursor);
				outputParam.Direction = ParameterDirection.Output;
				command.Parameters.Add(outputParam);
			}
		}


	}
}
