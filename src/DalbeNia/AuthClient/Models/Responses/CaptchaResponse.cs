/*
 * Holds the two strings of a captcha reply, Key and Data.
 */
using Newtonsoft.Json;

namespace DalbeNia.AuthClient.Models.Responses
{
    class CaptchaResponse
    {
        public string Key { get; set; }
        public string Data { get; set; }
    }
}
