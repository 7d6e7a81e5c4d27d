/*
 * Holds one Diadoc setup: API token, login, password, owning company, owner, and how many days
 * back imports reach.
 */
using System;

namespace Talneren.Diadoc
{
	public class DiadocSettings

    {
        public string DiadocApiToken { get; set; }
        public string Login { get; set; }
        public string Password { get; set; }
        public Guid OurCompanyId { get; set; }
        public Guid OwnerId { get; set; }
        public int UploadForLastDays { get; set; }
    }
}
