/*
 * Login request body that inherits the captcha key and text, so every login carries a solved
 * captcha; DataAnnotations marks email, password and both captcha fields as required.
 */
using System.ComponentModel.DataAnnotations;

namespace DalbeNia.AuthClient.Models.Requests
{
    class AuthenticateModel: CaptchaFullfillment
    {
        [Required]
        public string EmailAddress { get; set; }
        [Required]
        public string Password { get; set; }
        public string Name { get; set; }
        public bool RememberMe { get; set; }
        public string App { get; set; }
        public bool RememberApp { get; set; }
        public bool IsElevated { get; set; }
    }

    public class CaptchaFullfillment
    {
        [Required]
        public string CaptchaKey { get; set; }
        [Required]
        public string CaptchaText { get; set; }
    }
}
