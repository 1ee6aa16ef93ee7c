// The library's example, for Mono's csharp shell (see README): DBManager and CustomMembershipProvider
// against the FlexiCapture database named by the registry value DBConnectionString.
using Torlatix.FlexiCapture;
using Torlatix.FlexiCapture.Authentication;

var db = new DBManager();
print("Initialized: " + db.Initialize());
int id = db.CreateUser("alice", "first-password", "alice@example.com");
print("Created alice with id " + id + ", found as " + db.FindUser("alice"));
db.UpdateUser(id, "alice", "Alice Example", "alice@example.com");
print("Full name: " + db.GetUser("alice").FullName);

var provider = new CustomMembershipProvider();
print("Valid: " + provider.ValidateUser("alice", "first-password") + ", with a wrong password: " + provider.ValidateUser("alice", "wrong"));
print("Password changed: " + db.ChangePassword("alice", "first-password", "second-password"));
print("Valid with the new password: " + provider.ValidateUser("alice", "second-password"));

print("Request stored: " + db.CreatePermissionRequest("alice", "Please give me access to Invoices"));
foreach (var request in db.GetUserRequests("alice"))
    print("Request: " + request.Text + " of " + request.CreationDate + ", processed: " + request.IsProcessed);
foreach (var permission in db.GetUserPermissions("carol"))
    print("carol: role " + permission.RoleType + " in project '" + permission.ProjectName + "', batch type '" + permission.BatchTypeName + "'");
