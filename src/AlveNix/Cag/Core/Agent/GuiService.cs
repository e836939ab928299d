/*
 * Sends a ticket to the agent service as one form post: CreateATTicket packs the text fields and
 * three Base64-encoded attachments into name/value pairs and uploads them.
 */
using System;
using System.Collections.Specialized;
using System.Net;

namespace AlveNix.Cag.Core.Agent
{
	// hands tickets on to the agent service, which files them with the ticketing system
	public class GuiService
	{
		string address;

		public GuiService (string address)
		{
			this.address = address;
		}

		public void CreateATTicket (string summary, string description, string urgency, string impact, string name, string email, string phone, byte[] file1, byte[] file2, byte[] file3, string filename1, string filename2, string filename3)
		{
			var fields = new NameValueCollection {
				{ "summary", summary },
				{ "description", description },
				{ "urgency", urgency },
				{ "impact", impact },
				{ "name", name },
				{ "email", email },
				{ "phone", phone },
				{ "file1", Convert.ToBase64String (file1) },
				{ "file2", Convert.ToBase64String (file2) },
				{ "file3", Convert.ToBase64String (file3) },
				{ "filename1", filename1 },
				{ "filename2", filename2 },
				{ "filename3", filename3 }
			};

			using (var client = new WebClient ()) {
				// The address is joined without a separator, so it must end in a slash for the
				// path to end in /ticket.
				client.UploadValues (address + "ticket", fields);
			}
		}
	}
}
