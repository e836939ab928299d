// Stand-in for the product's agent service and the ticketing system behind it, servers that can't be
// had here: it takes the tickets that GuiService posts and files each one as the next numbered folder.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Web;

namespace AgentService
{
	public static class Program
	{
		// arguments: the address to listen on, and the folder to file tickets in
		public static void Main (string[] args)
		{
			string folder = args.Length > 1 ? args [1] : "tickets";
			using (var listener = new HttpListener ()) {
				listener.Prefixes.Add (args.Length > 0 ? args [0] : "http://localhost:8765/");
				listener.Start ();
				Console.WriteLine ("Agent service listening on " + String.Join (" ", listener.Prefixes));
				while (true) {
					HttpListenerContext context = listener.GetContext ();
					string body;
					using (var reader = new StreamReader (context.Request.InputStream)) {
						body = reader.ReadToEnd ();
					}
					var fields = HttpUtility.ParseQueryString (body);

					int number = Directory.CreateDirectory (folder).GetDirectories ().Length + 1;
					string ticket = Directory.CreateDirectory (Path.Combine (folder, number.ToString ())).FullName;
					var text = new StringBuilder ();
					foreach (string name in new[] { "summary", "urgency", "impact", "name", "email", "phone" }) {
						text.AppendLine ($"{name}: {fields [name]}");
					}
					text.AppendLine ().Append (fields ["description"]);
					File.WriteAllText (Path.Combine (ticket, "ticket.txt"), text.ToString ());
					for (int i = 1; i <= 3; i++) {
						if (!String.IsNullOrEmpty (fields ["filename" + i])) {
							File.WriteAllBytes (Path.Combine (ticket, fields ["filename" + i]), Convert.FromBase64String (fields ["file" + i]));
						}
					}

					Console.WriteLine ($"Ticket {number}: {fields ["summary"]}");
					using (var writer = new StreamWriter (context.Response.OutputStream)) {
						writer.Write (number);
					}
				}
			}
		}
	}
}
