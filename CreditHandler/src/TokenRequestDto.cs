/*
 * Request body that GetToken serializes to JSON to obtain a Lynx bearer token.
 */
namespace CreditHandler
{
    public class TokenRequestDto
    {
        public string Usr { get; set; }
        public string Pwd { get; set; }
        public string ExpirationUTC { get; set; }
        public string TokenId { get; set; }
    }
}
