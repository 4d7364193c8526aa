using System;

namespace Daldebex.Common
{
    /// <summary>
    /// The customer named in a registration key.
    /// </summary>
    public class CustomerDetails
    {
        public int Id { get; set; }
        public String FullName { get; set; }
        public String EmailAddress { get; set; }
        public String Country { get; set; }
    }
}
