/*
 * Carries whether a login attempt succeeded and, if not, its error message.
 */
namespace DalbeNia.AuthClient.Models
{
    class LoginAttemptResult
    {
        internal bool IsSuccessful { get; set; }
        internal string ErrorMessage { get; set; } = string.Empty;
    }
}
