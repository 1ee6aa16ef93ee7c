// Stand-in for the FlexiCapture database: its tables in memory and the stored procedures that DBManager calls,
// with DBManager's parameter names and result columns in the positions DBManager reads.
namespace SqlServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;

    /// <summary>
    /// The FlexiCapture tables and stored procedures.
    /// </summary>
    public class FlexiCaptureDatabase
    {
        private readonly List<User> users = new List<User>();
        private readonly List<Request> requests = new List<Request>();
        private readonly List<Permission> permissions = new List<Permission>();

        /// <summary>
        /// What a procedure returns: an optional result set and the return value.
        /// </summary>
        public class Result
        {
            public KeyValuePair<string, Type>[] Columns;
            public List<object[]> Rows = new List<object[]>();
            public int ReturnValue;
        }

        private class User
        {
            public int Id;
            public string Name, FullName, Email;
            public bool ResetPassword;
            public List<string> PasswordHashes = new List<string>();
        }

        private class Request
        {
            public int Id, PrincipalId;
            public string Comment;
            public DateTime Created;
            public DateTime? Processed;
        }

        private class Permission
        {
            public int UserId, RoleType;
            public string ProjectName, BatchTypeName;
        }

        /// <summary>
        /// Loads what no DBManager call writes, a line each (fields separated by tabs, "-" for none):
        /// user NAME PASSWORD EMAIL | reset NAME | permission NAME ROLETYPE PROJECT BATCHTYPE | request NAME PROCESSED-DATE TEXT
        /// </summary>
        public void Seed(IEnumerable<string> lines)
        {
            foreach (string[] f in lines.Where(l => l.Trim().Length > 0 && !l.StartsWith("#")).Select(l => l.Split('\t')))
            {
                Func<int, string> field = i => f[i] == "-" ? null : f[i];
                switch (f[0])
                {
                    case "user":
                        AddUser(f[1], Hash(f[2]), field(3));
                        break;
                    case "reset":
                        Find(f[1]).ResetPassword = true;
                        break;
                    case "permission":
                        permissions.Add(new Permission { UserId = Find(f[1]).Id, RoleType = int.Parse(f[2]), ProjectName = field(3), BatchTypeName = field(4) });
                        break;
                    case "request":
                        requests.Add(new Request { Id = requests.Count + 1, PrincipalId = Find(f[1]).Id, Created = DateTime.Now, Processed = field(2) == null ? (DateTime?)null : DateTime.Parse(f[2]), Comment = f[3] });
                        break;
                    default:
                        throw new FormatException("Unknown seed line: " + string.Join(" ", f));
                }
            }
        }

        /// <summary>
        /// Calls the stored procedure with its parameters (names with @).
        /// </summary>
        public Result Call(string procedure, Dictionary<string, object> p)
        {
            lock (users)
            {
                var result = new Result();
                User user;
                switch (procedure)
                {
                    case "User_GetUserPasswordHash":
                        result.Columns = Columns("UserName", typeof(string), "PasswordHash", typeof(string), "ResetPassword", typeof(byte), "Email", typeof(string));
                        user = Find((string)p["@userName"]);
                        if (user != null)
                        {
                            result.Rows.AddRange(user.PasswordHashes.Select(hash => new object[] { user.Name, hash, (byte)(user.ResetPassword ? 1 : 0), user.Email }));
                        }
                        break;
                    case "User_AddWithPassword":
                        result.ReturnValue = Find((string)p["@name"]) != null ? 0 : AddUser((string)p["@name"], (string)p["@passwordHash"], (string)p["@email"]).Id;
                        break;
                    case "User_Find":
                        user = Find((string)p["@userName"]);
                        result.ReturnValue = user == null ? 0 : user.Id;
                        break;
                    case "User_Update":
                        user = users.Single(u => u.Id == (int)p["@userId"]);
                        user.Name = (string)p["@name"];
                        user.FullName = (string)p["@fullName"];
                        user.Email = (string)p["@email"];
                        break;
                    case "User_ChangePassword":
                        user = Find((string)p["@userName"]);
                        if (user != null && string.Equals(user.PasswordHashes[0], (string)p["@oldPasswordHash"], StringComparison.OrdinalIgnoreCase))
                        {
                            user.PasswordHashes.Insert(0, (string)p["@newPasswordHash"]);
                            result.ReturnValue = 1;
                        }
                        break;
                    case "User_Get":
                        result.Columns = Columns("Id", typeof(int), "Name", typeof(string), "ResetPassword", typeof(byte), "FullName", typeof(string), "PasswordHash", typeof(string), "Email", typeof(string));
                        result.Rows.AddRange(users.Where(u => u.Id == (int)p["@userId"])
                            .Select(u => new object[] { u.Id, u.Name, (byte)(u.ResetPassword ? 1 : 0), u.FullName, u.PasswordHashes[0], u.Email }));
                        break;
                    case "PermissionsRequest_Add":
                        requests.Add(new Request { Id = requests.Count + 1, PrincipalId = (int)p["@principalId"], Comment = (string)p["@comment"], Created = DateTime.Now });
                        break;
                    case "PermissionsRequest_Get":
                        result.Columns = Columns("Id", typeof(int), "PrincipalId", typeof(int), "UserName", typeof(string), "Comment", typeof(string), "CreationDate", typeof(DateTime), "ProcessedDate", typeof(DateTime));
                        result.Rows.AddRange(requests.Where(r => r.PrincipalId == (int)p["@principalId"])
                            .Select(r => new object[] { r.Id, r.PrincipalId, users.Single(u => u.Id == r.PrincipalId).Name, r.Comment, r.Created, r.Processed }));
                        break;
                    case "UserRolePermission_Get":
                        result.Columns = Columns("RoleType", typeof(int), "UserId", typeof(int), "UserName", typeof(string), "ProjectName", typeof(string), "BatchTypeName", typeof(string));
                        result.Rows.AddRange(permissions.Where(r => r.UserId == (int)p["@userId"])
                            .Select(r => new object[] { r.RoleType, r.UserId, users.Single(u => u.Id == r.UserId).Name, r.ProjectName, r.BatchTypeName }));
                        break;
                    default:
                        throw new InvalidOperationException("Could not find stored procedure '" + procedure + "'.");
                }
                return result;
            }
        }

        private User Find(string name)
        {
            return users.FirstOrDefault(u => string.Equals(u.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        private User AddUser(string name, string passwordHash, string email)
        {
            var user = new User { Id = users.Count + 1, Name = name, Email = email };
            user.PasswordHashes.Add(passwordHash);
            users.Add(user);
            return user;
        }

        /// <summary>
        /// The hash FlexiCapture stores for a password: SHA-1 of its UTF-16 bytes, in hex.
        /// </summary>
        private static string Hash(string password)
        {
            using (var sha1 = SHA1.Create())
            {
                return BitConverter.ToString(sha1.ComputeHash(Encoding.Unicode.GetBytes(password))).Replace("-", "");
            }
        }

        private static KeyValuePair<string, Type>[] Columns(params object[] namesAndTypes)
        {
            return Enumerable.Range(0, namesAndTypes.Length / 2)
                .Select(i => new KeyValuePair<string, Type>((string)namesAndTypes[2 * i], (Type)namesAndTypes[2 * i + 1])).ToArray();
        }
    }
}
