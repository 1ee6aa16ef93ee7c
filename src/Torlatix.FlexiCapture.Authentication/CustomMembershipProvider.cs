/*
 * Checks sign-in credentials for ASP.NET's membership system against password records that
 * DBManager reads from the FlexiCapture database. The constructor opens database access once and
 * records whether that worked. ValidateUser and UserNeedToResetPassword both fetch the user's
 * records through getPasswords and look only at the first one. When database access failed,
 * getPasswords returns an empty list, so validation answers false and no reset is demanded,
 * without any exception. Every other membership member throws NotSupportedException.
 */
namespace Torlatix.FlexiCapture.Authentication {
  using System;
  using System.Collections.Generic;
  using System.Web.Security;

  /// <summary>
  /// Membership provider over the users of the FlexiCapture database
  /// </summary>
  public class CustomMembershipProvider: MembershipProvider {
    /// <summary>
    /// One DBManager per provider instance, shared by all lookups. Initialize runs on it once, in
    /// the constructor, and nothing here calls it again, so a failed start leaves this instance
    /// unable to read any user.
    /// </summary>
    DBManager _dbManager = new DBManager();

    public CustomMembershipProvider() {
      IsInitialized = _dbManager.Initialize();
    }

    /// <summary>
    /// Is the access to the database initialized?
    /// </summary>
    public bool IsInitialized { get; private set; }

    /// <summary>
    /// True when the hash of the password is the user's current password hash
    /// </summary>
    public override bool ValidateUser(string username, string password) {
      List<UserPasswordInfo> passwords = getPasswords(username);
      // An unknown user or an empty list gives false before any hashing. The stored hash and the
      // hash of the typed password are compared ignoring letter case, so the same hash written in
      // upper or lower case still matches. Records after the first are never checked.
      return passwords.Count > 0
        && string.Equals(passwords[0].PasswordHash, DBManager.GetPasswordHash(password), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Must the user reset the password before login?
    /// </summary>
    public bool UserNeedToResetPassword(string username) {
      List<UserPasswordInfo> passwords = getPasswords(username);
      // Reads the flag from the first record only; with no records (unknown user or no database
      // access) the answer is false.
      return passwords.Count > 0 && passwords[0].ResetPassword;
    }

    List<UserPasswordInfo> getPasswords(string username) {
      List<UserPasswordInfo> passwords = new List<UserPasswordInfo>();
      // When GetUserPasswords is called, its out parameter replaces the list made above, so that
      // empty list reaches the caller only when initialization failed.
      if (IsInitialized) {
        _dbManager.GetUserPasswords(username, out passwords);
      }
      return passwords;
    }

    /// <summary>
    /// MembershipProvider declares these members abstract, so they must be overridden. Each one
    /// throws, so user management, password changes or settings reads that go through this provider
    /// fail with NotSupportedException instead of doing anything.
    /// </summary>
    public override string ApplicationName { get { throw new NotSupportedException(); } set { throw new NotSupportedException(); } }
    public override bool EnablePasswordReset { get { throw new NotSupportedException(); } }
    public override bool EnablePasswordRetrieval { get { throw new NotSupportedException(); } }
    public override int MaxInvalidPasswordAttempts { get { throw new NotSupportedException(); } }
    public override int MinRequiredNonAlphanumericCharacters { get { throw new NotSupportedException(); } }
    public override int MinRequiredPasswordLength { get { throw new NotSupportedException(); } }
    public override int PasswordAttemptWindow { get { throw new NotSupportedException(); } }
    public override MembershipPasswordFormat PasswordFormat { get { throw new NotSupportedException(); } }
    public override string PasswordStrengthRegularExpression { get { throw new NotSupportedException(); } }
    public override bool RequiresQuestionAndAnswer { get { throw new NotSupportedException(); } }
    public override bool RequiresUniqueEmail { get { throw new NotSupportedException(); } }
    public override bool ChangePassword(string username, string oldPassword, string newPassword) { throw new NotSupportedException(); }
    public override bool ChangePasswordQuestionAndAnswer(string username, string password, string newPasswordQuestion, string newPasswordAnswer) { throw new NotSupportedException(); }
    public override MembershipUser CreateUser(string username, string password, string email, string passwordQuestion, string passwordAnswer, bool isApproved, object providerUserKey, out MembershipCreateStatus status) { throw new NotSupportedException(); }
    public override bool DeleteUser(string username, bool deleteAllRelatedData) { throw new NotSupportedException(); }
    public override MembershipUserCollection FindUsersByEmail(string emailToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    public override MembershipUserCollection FindUsersByName(string usernameToMatch, int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    public override MembershipUserCollection GetAllUsers(int pageIndex, int pageSize, out int totalRecords) { throw new NotSupportedException(); }
    public override int GetNumberOfUsersOnline() { throw new NotSupportedException(); }
    public override string GetPassword(string username, string answer) { throw new NotSupportedException(); }
    public override MembershipUser GetUser(object providerUserKey, bool userIsOnline) { throw new NotSupportedException(); }
    public override MembershipUser GetUser(string username, bool userIsOnline) { throw new NotSupportedException(); }
    public override string GetUserNameByEmail(string email) { throw new NotSupportedException(); }
    public override string ResetPassword(string username, string answer) { throw new NotSupportedException(); }
    public override bool UnlockUser(string userName) { throw new NotSupportedException(); }
    public override void UpdateUser(MembershipUser user) { throw new NotSupportedException(); }
  }
}
