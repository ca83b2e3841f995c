using System;

namespace CreditHandler
{
    /// <summary>
    /// Nayax Token Response Dto
    /// </summary>
    public class TokenResponseDto
    {
        /// <summary>
        /// Token String
        /// </summary>
        public string Token { get; set; }
        /// <summary>
        /// Expiration date and time in UTC
        /// </summary>
        public string ExpirationUTC { get; set; }
        /// <summary>
        /// Not read by the handler.
        /// </summary>
        public string TokenId { get; set; }
    }
}
