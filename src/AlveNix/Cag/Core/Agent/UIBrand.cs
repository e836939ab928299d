/*
 * A missing setting or image gives null rather than an error, so callers must test each property;
 * a missing brand.settings file instead makes the constructor throw.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

namespace AlveNix.Cag.Core.Agent
{
	// the brand's settings come from brand.settings in its folder, one NAME=VALUE a line;
	// its images from files named after the properties, a new one on each read
	public class UIBrand
	{
		string brandDir;
		Dictionary<string, string> settings;

		public UIBrand (string brandDir)
		{
			this.brandDir = brandDir;
			// Each line is split at its first '=' only, so a value may itself hold '='. Names and
			// values are trimmed, so "A = b" gives key "A" and value "b". A blank line or a line
			// with no '=' throws on pair[1], and a repeated name throws in ToDictionary.
			settings = File.ReadAllLines (Path.Combine (brandDir, "brand.settings")).Select (line => line.Split (new[] { '=' }, 2)).ToDictionary (pair => pair [0].Trim (), pair => pair [1].Trim ());
		}

		public string TicketLogoPageAlignment => Setting (nameof (TicketLogoPageAlignment));
		public string TicketDescriptionOptions => Setting (nameof (TicketDescriptionOptions));
		public string TicketEmailOptions => Setting (nameof (TicketEmailOptions));
		public string TicketNameOptions => Setting (nameof (TicketNameOptions));
		public string TicketPhoneOptions => Setting (nameof (TicketPhoneOptions));
		public string TicketScreenshotOptions => Setting (nameof (TicketScreenshotOptions));
		public string TicketUrgencyOptions => Setting (nameof (TicketUrgencyOptions));
		public string TicketImpactOptions => Setting (nameof (TicketImpactOptions));
		public string TicketSubmitButtonColor => Setting (nameof (TicketSubmitButtonColor));
		public string TicketSubmitButtonTextColor => Setting (nameof (TicketSubmitButtonTextColor));

		/// <summary>
		/// Each read opens a new Image that the caller owns and should dispose, and Image.FromFile
		/// keeps the file locked until then.
		/// </summary>
		public Image TicketFormLogo => File.Exists (ImagePath ("TicketFormLogo.png")) ? Image.FromFile (ImagePath ("TicketFormLogo.png")) : null;
		public Image PrimaryLogo => File.Exists (ImagePath ("PrimaryLogo.png")) ? Image.FromFile (ImagePath ("PrimaryLogo.png")) : null;
		public Icon PrimaryIcon => File.Exists (ImagePath ("PrimaryIcon.ico")) ? new Icon (ImagePath ("PrimaryIcon.ico")) : null;

		string Setting (string name)
		{
			return settings.TryGetValue (name, out string value) ? value : null;
		}

		string ImagePath (string fileName)
		{
			return Path.Combine (brandDir, fileName);
		}
	}
}
