/*
 * Shows a macOS form for filing a support request. Branding options decide which fields are shown
 * and required, the user can attach up to three images, and the request is sent in the background.
 * The shared state is imagePaths: the choose-file button and AddScreenshot append to it, the
 * remove buttons delete from it, and every change re-runs SetImagesAndControls and then
 * SetRequiredStatusAndVisibilityOfLabels. That order sizes the screenshot box before the layout
 * stacks the boxes. On submit, the required fields are checked, contact details are saved to user
 * defaults, and a BackgroundWorker reads the images and passes everything to guiService, which
 * only SetGuiService assigns.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Text;

using Foundation;
using AppKit;
using CoreGraphics;

using AlveNix.Cag.Core.Agent;
using AlveNix.Cag.Core.Util;

namespace Tray_Mac
{
	/// <summary>
	/// Registers the class under this name with the Objective-C runtime so the nib can instantiate
	/// it and connect the outlets and actions below.
	/// </summary>
	[Register ("SupportRequestWindow")]
	public class SupportRequestWindow : NSWindow
	{
		/// <summary>
		/// Receives the finished request in the submit worker; it stays null until SetGuiService is
		/// called.
		/// </summary>
		GuiService guiService;

		[DllImport("/System/Library/Frameworks/ApplicationServices.framework/Versions/A/Frameworks/CoreGraphics.framework/CoreGraphics", SetLastError = false)]
		private static extern void CGImageRelease(IntPtr image);

		/// <summary>
		/// Ordered attachment paths. Index 0, 1 and 2 map to image rows 1, 2 and 3, and only the
		/// first three are displayed or sent.
		/// </summary>
		List<string> imagePaths = new List<string>();
		/// <summary>
		/// Paths added through AddScreenshot, which are deleted from disk after a submit that
		/// succeeds. A path leaves this list when its row is removed, so the file is kept.
		/// </summary>
		List <string> filesToDelete = new List<string>();

		/// <summary>
		/// Branding option values are compared to these two strings without regard to case; any
		/// other value leaves a field visible and optional.
		/// </summary>
		string OptionsMandatory = "mandatory";
		string OptionsHide = "hide";
		/// <summary>
		/// Branding is read once, when the window object is created, from the brand directory;
		/// every later method reads this same instance.
		/// </summary>
		UIBrand branding = new UIBrand (AlveNix.Cag.Core.Agent.Environment.GetBrandDir());

		/// <summary>
		/// Used when a managed wrapper is created for a native window that already exists.
		/// </summary>
		public SupportRequestWindow(IntPtr handle) : base(handle)
		{
			Initialize();
		}

		[Export ("initWithCoder:")]
		public SupportRequestWindow(NSCoder coder) : base(coder)
		{
			Initialize();
		}
		void Initialize()
		{
		}

		[Outlet]
		NSBox boxDetails { get; set; }

		[Outlet]
		NSBox boxEmail { get; set; }

		[Outlet]
		NSBox boxImpact { get; set; }

		[Outlet]
		NSBox boxName { get; set; }

		[Outlet]
		NSBox boxPhoneNumber { get; set; }

		[Outlet]
		NSBox boxScreenshots { get; set; }

		[Outlet]
		NSBox boxSummary { get; set; }

		[Outlet]
		NSBox boxUrgency { get; set; }

		[Outlet]
		NSButton btnChooseFile { get; set; }

		[Outlet]
		NSButton btnImg1 { get; set; }

		[Outlet]
		NSButton btnImg2 { get; set; }

		[Outlet]
		NSButton btnImg3 { get; set; }

		[Outlet]
		NSButton btnP1 { get; set; }

		[Outlet]
		NSButton btnP2 { get; set; }

		[Outlet]
		NSButton btnP3 { get; set; }

		[Outlet]
		NSButton btnSubmit { get; set; }

		[Outlet]
		NSBox grpP1 { get; set; }

		[Outlet]
		NSBox grpP2 { get; set; }

		[Outlet]
		NSBox grpP3 { get; set; }

		[Outlet]
		NSImageView imageFormLogo { get; set; }

		[Outlet]
		NSImageView imgFormLogo { get; set; }

		[Outlet]
		NSImageView imgP2 { get; set; }

		[Outlet]
		NSImageView imgP3 { get; set; }

		[Outlet]
		NSTextField labelDescription { get; set; }

		[Outlet]
		NSTextField labelEmail { get; set; }

		[Outlet]
		NSTextField labelImpact { get; set; }

		[Outlet]
		NSTextField labelMax3Files { get; set; }

		[Outlet]
		NSTextField labelName { get; set; }

		[Outlet]
		NSTextField labelPhoneNumber { get; set; }

		[Outlet]
		NSTextField labelScreenshots { get; set; }

		[Outlet]
		NSTextField labelSummary { get; set; }

		[Outlet]
		NSTextField labelUrgency { get; set; }

		[Outlet]
		NSTextField lblP1 { get; set; }

		[Outlet]
		NSTextField lblP2 { get; set; }

		[Outlet]
		NSTextField lblP3 { get; set; }

		[Outlet]
		NSSegmentedControl selectImpact { get; set; }

		[Outlet]
		NSSegmentedControl selectUrgency { get; set; }

		[Outlet]
		NSTextField textDescription { get; set; }

		[Outlet]
		NSTextField textEmail { get; set; }

		[Outlet]
		NSTextField textName { get; set; }

		[Outlet]
		NSTextField textPhoneNumber { get; set; }

		[Outlet]
		NSTextField textSummary { get; set; }

		/// <summary>
		/// Setup order matters: SetImagesAndControls sets the screenshot box height before the
		/// layout pass reads the box frames, and saved contact details are loaded last into fields
		/// that already exist.
		/// </summary>
		override public void AwakeFromNib()
		{
			base.AwakeFromNib();
			SetImagesAndControls();
			SetRequiredStatusAndVisibilityOfLabels();
			SetFormLogo ();
			LoadTicketDetails ();

			// Closing the window disposes it and forces a collection, so the form and its images
			// are released as soon as it closes.
			WillClose += (a, b) => {
				Dispose();
				GC.Collect();
			};
		}

		/// <summary>
		/// Converts the brand's logo to an NSImage at its native size and disposes the source
		/// image. The logo is centred unless the alignment option is empty or "left" in any case;
		/// for example, "Right" centres it, while "LEFT" keeps the default alignment.
		/// </summary>
		void SetFormLogo()
		{
			using (new NSAutoreleasePool ()) {
				System.Drawing.Image image = branding?.TicketFormLogo;
				if (image != null) {
					using (new NSAutoreleasePool ()) {
						imgFormLogo.Image = ImageManipulation.ImageToNSImage (image, image.Width, image.Height);
						image.Dispose ();

						imgFormLogo.Image.CacheMode = NSImageCacheMode.Never;
					}
				}

				string imageHorizontalAlignment = branding?.TicketLogoPageAlignment;
				if (!String.IsNullOrEmpty (imageHorizontalAlignment) && !String.Equals (imageHorizontalAlignment, "left", StringComparison.OrdinalIgnoreCase)) {
					imgFormLogo.ImageAlignment = NSImageAlignment.Center;
				}                

				imgFormLogo.ImageScaling = NSImageScale.ProportionallyUpOrDown;
			}
		}

		/// <summary>
		/// Localizes every label, marks required fields, styles the submit button and hides boxes
		/// per branding. It then stacks the visible boxes and resizes the window to fit, and is
		/// safe to re-run after each attachment change.
		/// </summary>
		void SetRequiredStatusAndVisibilityOfLabels()
		{
			// this code seems clunky, but essentially sets the labels to hightlight red if the underlying text field is required to be set

			List<NSTextField> labels = new List<NSTextField> { labelDescription, labelEmail, labelName, labelPhoneNumber, labelSummary, labelScreenshots };

			// These texts must line up index-for-index with the labels list above and the required
			// list below.
			List<string> baseLabels = new List<string> { Localization.LocStr ("ticket.description", ""), Localization.LocStr ("ticket.email", ""), Localization.LocStr ("ticket.name", ""), Localization.LocStr ("ticket.phone", ""), Localization.LocStr ("ticket.summary", ""), Localization.LocStr ("ticket.screenshots", "") };

			labelImpact.StringValue = Localization.LocStr ("ticket.impact", "");
			selectImpact.SetLabel(Localization.LocStr ("ticket.impact.0", ""), 0);
			selectImpact.SetLabel(Localization.LocStr ("ticket.impact.1", ""), 1);
			selectImpact.SetLabel(Localization.LocStr ("ticket.impact.2", ""), 2);
			selectImpact.SetLabel(Localization.LocStr ("ticket.impact.3", ""), 3);

			labelUrgency.StringValue = Localization.LocStr ("ticket.urgency", "");
			selectUrgency.SetLabel (Localization.LocStr ("ticket.urgency.0", ""), 0);
			selectUrgency.SetLabel(Localization.LocStr ("ticket.urgency.1", ""), 1);
			selectUrgency.SetLabel(Localization.LocStr ("ticket.urgency.2", ""), 2);

			labelScreenshots.StringValue = Localization.LocStr ("ticket.screenshots", "");
			btnChooseFile.Title = Localization.LocStr ("ticket.choose.file", "");

			btnSubmit.Title = Localization.LocStr ("ticket.button.submit", "");
			labelMax3Files.StringValue = Localization.LocStr ("ticket.max.file.size", "");

			Title = Localization.LocStr ("ticket.window.title", "");

			List<bool> required = new List<bool> ();
			// If an option is absent, description and name default to required, while email, phone
			// and screenshots default to optional. The summary entry is always required.
			required.Add(branding?.TicketDescriptionOptions?.ToLowerInvariant()?.Equals(OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? true);
			required.Add (branding?.TicketEmailOptions?.ToLowerInvariant()?.Equals(OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? false);
			required.Add (branding?.TicketNameOptions?.ToLowerInvariant()?.Equals(OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? true);
			required.Add (branding?.TicketPhoneOptions?.ToLowerInvariant()?.Equals(OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? false);
			required.Add (true);
			required.Add (branding?.TicketScreenshotOptions?.ToLowerInvariant()?.Equals(OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? false);

			// A required field gets "*"; an optional one gets a space plus the localized word for
			// optional in brackets.
			var requiredIndicator = required.Select (b => b ? "*" : $" ({Localization.LocStr("ticket.optional", "")})").ToList();

			for (int i=0; i<labels.Count; i++) {
				NSMutableAttributedString attrString = new NSMutableAttributedString (baseLabels [i] + requiredIndicator [i]);

				NSColor color = null;
				if (required [i]) {
					color = NSColor.Red;
				} else {
					color = NSColor.Gray;
				}

				var attr = new NSMutableDictionary ();
				attr.Add(NSStringAttributeKey.ForegroundColor, color);
				// Only the suffix is coloured. For example, a base label "Name" plus "*" gives the
				// range (4, 1), so only the star turns red.
				attrString.AddAttributes(attr, new NSRange (baseLabels[i].Count(), requiredIndicator[i].Count()));

				labels [i].AttributedStringValue = attrString;
			}

			// set submit button color/text color
			string buttonColor = "518BC9";

            // The default fill is used when the brand sets no colour. The string is read as RRGGBB
            // hex pairs, so "518BC9" gives 81, 139, 201.
            if (branding.TicketSubmitButtonColor != null)
                   buttonColor = branding.TicketSubmitButtonColor;
			
            // A string that is too short or not hex throws in Substring or Convert; the catch then
            // leaves the button with its nib styling.
            try {
                int red = Convert.ToInt32(buttonColor.Substring(0, 2), 16);
                int green = Convert.ToInt32(buttonColor.Substring(2, 2), 16);
                int blue = Convert.ToInt32(buttonColor.Substring(4, 2), 16);
                btnSubmit.Cell.BackgroundColor = NSColor.FromRgb(red, green, blue);
                btnSubmit.Cell.Bordered = false;
            }
            catch (Exception) { }

            // The text colour defaults to white and is parsed the same way. The title is rebuilt
            // as an attributed string because a plain Title cannot carry a colour, and centring is
            // added back explicitly.
            string buttonTextColor = "FFFFFF";
            if (branding.TicketSubmitButtonTextColor != null)
                buttonTextColor = branding.TicketSubmitButtonTextColor;

            try {
                int red = Convert.ToInt32(buttonTextColor.Substring(0, 2), 16);
                int green = Convert.ToInt32(buttonTextColor.Substring(2, 2), 16);
                int blue = Convert.ToInt32(buttonTextColor.Substring(4, 2), 16);

                NSMutableAttributedString title = new NSMutableAttributedString(btnSubmit.Title);
                NSRange titleRange = new NSRange(0, title.Length);
                title.AddAttribute(NSStringAttributeKey.ForegroundColor, NSColor.FromRgb(red, green, blue), titleRange);

                NSMutableParagraphStyle paragraphStyle = new NSMutableParagraphStyle();
                paragraphStyle.Alignment = NSTextAlignment.Center;
                title.AddAttribute(NSStringAttributeKey.ParagraphStyle, paragraphStyle, titleRange);

                btnSubmit.AttributedTitle = title;
            }
            catch (Exception) { }

			// set visibility of controls

			boxSummary.Hidden = false;
			// A box is hidden only when its option equals "hide", and an absent option keeps it
			// visible. The summary box is never hidden.
			boxDetails.Hidden = branding?.TicketDescriptionOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;

			boxUrgency.Hidden = branding?.TicketUrgencyOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;
			boxImpact.Hidden = branding?.TicketImpactOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;
			boxName.Hidden = branding?.TicketNameOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;

			boxEmail.Hidden = branding?.TicketEmailOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;
			boxPhoneNumber.Hidden = branding?.TicketPhoneOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;
			boxScreenshots.Hidden = branding?.TicketScreenshotOptions?.ToLowerInvariant().Equals(OptionsHide, StringComparison.OrdinalIgnoreCase) ?? false;

			// First pass: AppKit's origin is at the bottom left, so boxes are listed from bottom
			// to top and stacked upward from y = 50, skipping hidden ones so they leave no gap.
			// For example, a 50-high screenshots box lands at 50 and the next one at 100.
			int yIndex = 50; // 50px allowance
			int xOffset = 20;
			int spacing = 0;

			List<NSBox> boxes = new List<NSBox> { boxScreenshots, boxPhoneNumber, boxEmail, boxName, boxImpact, boxUrgency, boxDetails, boxSummary };

			foreach (NSBox box in boxes) {
				if (!box.Hidden) {
					yIndex += spacing;
					CGPoint origin = new CGPoint (xOffset, yIndex);
					box.SetFrameOrigin (origin);
					yIndex += (int)box.Frame.Height;
				}
			}

			yIndex += spacing;

			// The logo goes above the top visible box. yIndex then adds 20 and the logo height,
			// which gives the full content height.
			CGPoint imgFormLogoOrigin = new CGPoint (xOffset, yIndex);
			imgFormLogo.SetFrameOrigin (imgFormLogoOrigin);
			yIndex += 20; // allowance for height/spacing calculations
			yIndex += (int)imgFormLogo.Frame.Height;

			// The difference between the current window height and the computed height is added to
			// every visible box, the submit button and the logo. The submit button is not in the
			// stack, so it keeps its own y plus this shift, at x = 15.
			nfloat verticalOffset = Frame.Height - yIndex;

			foreach (NSBox box in boxes) {
				if (!box.Hidden) {
					CGPoint newOrigin = new CGPoint (xOffset, box.Frame.Y + verticalOffset);
					box.SetFrameOrigin (newOrigin);
				}
			}
			btnSubmit.SetFrameOrigin (new CGPoint (xOffset-5, btnSubmit.Frame.Y + verticalOffset));
			imgFormLogo.SetFrameOrigin (new CGPoint (xOffset, imgFormLogo.Frame.Y + verticalOffset));

			// Keeps the window's x, y and width, sets its height to the computed content height
			// and redisplays it.
			SetFrame (new CGRect (Frame.X, Frame.Y, Frame.Width, yIndex), true);
		}

		/// <summary>
		/// Accepts null, so callers can pass a button's image without checking it first.
		/// </summary>
		void DisposeImage(NSImage image)
		{
			if (image == null) return;

			image.Dispose();
		}

		/// <summary>
		/// Releases the button's old image, then loads the file and halves it until either side is
		/// 256 or less. For example, 2000×1200 goes to 1000×600, then 500×300, then 250×150.
		/// Because both sides must exceed 256 to keep halving, a 4000×200 image keeps its full
		/// size.
		/// </summary>
		void SetImageOnButton(NSButton button, int imageIndex)
		{
			using (new NSAutoreleasePool()) {
				if (button?.Image != null) {
					NSImage image = button.Image;
					button.Image = null;
					DisposeImage(image);
				}

				var realImage = System.Drawing.Image.FromFile(imagePaths[imageIndex]);

				var ratioToUse = 1;
				while(realImage.Width/ratioToUse > 256 && realImage.Height/ratioToUse > 256){
					ratioToUse *= 2;
				}

				NSImage rawImage = ImageManipulation.ImageToNSImage(realImage, realImage.Width/ratioToUse, realImage.Height/ratioToUse);
				realImage.Dispose();
				
				rawImage.CacheMode = NSImageCacheMode.Never;

				button.Image = rawImage;
			}

			// Forces a collection once the pool has drained, so the full-size source bitmap is
			// reclaimed right away.
			GC.Collect();
		}

		/// <summary>
		/// Shows one row per path up to three, and disables choose-file once a third exists. The
		/// screenshot box is 50 high with no images and 170 otherwise, and the layout pass that
		/// follows depends on this height.
		/// </summary>
		void SetImagesAndControls()
		{
			using (new NSAutoreleasePool()) {
				btnChooseFile.Enabled = true;
				
				if (imagePaths.Count > 0) {
					SetImageOnButton(btnImg1, 0);

					lblP1.StringValue = Path.GetFileName(imagePaths[0]);
					grpP1.Hidden = false;
				} else {
					grpP1.Hidden = true;
				}

				if (imagePaths.Count > 1) {
					SetImageOnButton(btnImg2, 1);

					lblP2.StringValue = Path.GetFileName(imagePaths[1]);
					grpP2.Hidden = false;
				} else {
					grpP2.Hidden = true;
				}

				if (imagePaths.Count > 2) {
					SetImageOnButton(btnImg3, 2);

					lblP3.StringValue = Path.GetFileName(imagePaths[2]);
					btnChooseFile.Enabled = false;
					grpP3.Hidden = false;
				} else {
					grpP3.Hidden = true;
				}

				if (imagePaths.Count == 0) {
					boxScreenshots.SetFrameSize (new CGSize(boxScreenshots.Frame.Width, 50));
				} else {
					boxScreenshots.SetFrameSize (new CGSize(boxScreenshots.Frame.Width, 120+50));
				}
			}
		}

		/// <summary>
		/// Only the contact fields persist, under keys that LoadTicketDetails reads when the form
		/// next opens; summary and description are not saved.
		/// </summary>
		void SaveTicketDetails()
		{
			NSUserDefaults defaults = NSUserDefaults.StandardUserDefaults;

			defaults.SetString (textEmail.StringValue, "TicketEmail");
			defaults.SetString (textName.StringValue, "TicketName");
			defaults.SetString (textPhoneNumber.StringValue, "TicketPhoneNumber");
		}
			
		void LoadTicketDetails()
		{
			NSUserDefaults defaults = NSUserDefaults.StandardUserDefaults;

			if (defaults != null) {			
				// A key that is missing loads as an empty string.
				textEmail.StringValue = defaults ["TicketEmail"] == null ? "" : defaults ["TicketEmail"].ToString();
				textName.StringValue =  defaults ["TicketName"] == null ? "" : defaults ["TicketName"].ToString();
				textPhoneNumber.StringValue =  defaults ["TicketPhoneNumber"] == null ? "" : defaults ["TicketPhoneNumber"].ToString();
			}
		}
			
		/// <summary>
		/// Lets the user pick one JPEG or PNG file, with extensions listed in both cases. A file
		/// over 5 × 1024 × 1024 = 5,242,880 bytes shows an alert and returns without adding it.
		/// Cancelling adds nothing but still refreshes the form.
		/// </summary>
		[Action ("btnChooseFileAction:")]
		void btnChooseFileAction(NSButton sender)
		{
			var openPanel = NSOpenPanel.OpenPanel;

			openPanel.CanChooseFiles = true;
			openPanel.AllowsOtherFileTypes = false;
			openPanel.AllowsMultipleSelection = false;
			openPanel.AllowedFileTypes = new string[] { "jpg", "jpeg", "jpe", "jfif", "png", "JPG", "JPEG", "JPE", "JFIF", "PNG" };
			openPanel.CanChooseDirectories = false;

			if (openPanel.RunModal() == 1) {
				var fileInfo = new FileInfo(openPanel.Filename);
				if (fileInfo.Length > 5 * 1024 * 1024) {
					NSAlert alert = new NSAlert();

					// The alert icon prefers the brand logo and falls back to the brand icon, both
					// drawn at 176×176.
					if ( (UIBrandManager.Current?.PrimaryLogo != null) || (UIBrandManager.Current.PrimaryIcon != null) )
					{
						alert.Icon = (UIBrandManager.Current?.PrimaryLogo != null) ? ImageManipulation.ImageToNSImage (UIBrandManager.Current?.PrimaryLogo, 176, 176)
							: ImageManipulation.IconToNSImage (UIBrandManager.Current?.PrimaryIcon, 176, 176);
					}

					alert.AddButton (Localization.LocStr ("generic.close", ""));
					alert.MessageText = String.Format (Localization.LocStr ("ticket.max.file.size.exceeded", ""));
					alert.RunModal ();

					return;
				}

				imagePaths.Add(openPanel.Filename);
			}

			SetImagesAndControls();
			SetRequiredStatusAndVisibilityOfLabels();
		}

		/// <summary>
		/// Opens the attachment with its default handler. The row is hidden unless this index
		/// exists.
		/// </summary>
		[Action ("btnImg1Action:")]
		void btnImg1Action(NSObject sender)
		{
			Process.Start(imagePaths[0]);
		}

		[Action ("btnImg2Action:")]
		void btnImg2Action(NSObject sender)
		{
			Process.Start(imagePaths[1]);
		}

		[Action ("btnImg3Action:")]
		void btnImg3Action(NSObject sender)
		{
			Process.Start(imagePaths[2]);
		}

		/// <summary>
		/// Each remove button drops the attachment at its row's index.
		/// </summary>
		[Action ("btnP1Action:")]
		void btnP1Action(NSButton sender)
		{
			RemoveImageItemAndReconfigure(0);			
		}

		[Action ("btnP2Action:")]
		void btnP2Action(NSButton sender)
		{
			RemoveImageItemAndReconfigure(1);
		}

		[Action ("btnP3Action:")]
		void btnP3Action(NSButton sender)
		{
			RemoveImageItemAndReconfigure(2);
		}

		/// <summary>
		/// Takes the path out of filesToDelete first, so a removed screenshot is not deleted on
		/// submit. Later entries shift down; for example, removing index 0 from [a, b, c] leaves
		/// [b, c], hides row 3 and re-enables choose-file.
		/// </summary>
		void RemoveImageItemAndReconfigure(int index) {
			if (filesToDelete.Contains(imagePaths[index])) {
				filesToDelete.Remove(imagePaths[index]);
			}

			imagePaths.RemoveAt(index);
			SetImagesAndControls();
			SetRequiredStatusAndVisibilityOfLabels();
		}

		/// <summary>
		/// Adds an image produced elsewhere and marks it for deletion after submit. There is no
		/// size or count check here, so entries past the third are neither shown nor sent.
		/// </summary>
		public void AddScreenshot(string path)
		{
			filesToDelete.Add(path);
			imagePaths.Add(path);
			SetImagesAndControls();
			SetRequiredStatusAndVisibilityOfLabels();
		}

	    public void SetGuiService(GuiService service)
	    {
	        guiService = service;
	    }

		/// <summary>
		/// Applies the same required rules as the labels, except screenshots, which are not
		/// enforced. Every field is first reset to white, then turned red if it is required and
		/// empty or whitespace. All fields are checked, not just the first failure, so every gap is
		/// marked at once.
		/// </summary>
		bool CheckRequiredFields()
		{
			Dictionary<NSTextField,bool> required = new Dictionary<NSTextField, bool> ();
			required.Add (textDescription, branding?.TicketDescriptionOptions?.ToLowerInvariant()?.Equals (OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? true);
			required.Add (textEmail, branding?.TicketEmailOptions?.ToLowerInvariant()?.Equals (OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? false);
			required.Add (textName, branding?.TicketNameOptions?.ToLowerInvariant()?.Equals (OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? true);
			required.Add (textPhoneNumber, branding?.TicketPhoneOptions?.ToLowerInvariant()?.Equals (OptionsMandatory, StringComparison.OrdinalIgnoreCase) ?? false);
			required.Add (textSummary, true);

			bool requiredMet = true;

			foreach (KeyValuePair<NSTextField,bool> pair in required) {
				InvokeOnMainThread(() => {
					pair.Key.BackgroundColor = NSColor.White;
					pair.Key.Display();
				});

				if (pair.Value && String.IsNullOrWhiteSpace (pair.Key.StringValue)) {
					InvokeOnMainThread(() => {
						pair.Key.BackgroundColor = NSColor.Red;
						pair.Key.Display();
					});

					requiredMet = false;
				}
			}

			return requiredMet;
		}

		/// <summary>
		/// Puts labelled lines for name, email, phone, urgency and impact, then a blank line,
		/// before the description. For example, a name of Sam gives a first line "Name: Sam" with
		/// the localized label.
		/// </summary>
		string AddAdditionalFieldsToDescription(string description, string urgency, string impact, string name, string email, string phone) {
			StringBuilder details = new StringBuilder ();
			details.AppendLine ($"{Localization.LocStr("ticket.name", "")}: {name}");
			details.AppendLine ($"{Localization.LocStr("ticket.email", "")}: {email}");
			details.AppendLine ($"{Localization.LocStr("ticket.phone", "")}: {phone}");
			details.AppendLine ($"{Localization.LocStr("ticket.urgency", "")}: {urgency}");
			details.AppendLine ($"{Localization.LocStr("ticket.impact", "")}: {impact}");
			details.AppendLine ();
			details.AppendLine (description);

			return details.ToString();
		}

		/// <summary>
		/// Validates the form, saves contact details and turns the segment indexes into localized
		/// labels, so the service receives display text. Control values are read on the main thread
		/// before the worker starts, so the worker uses plain strings.
		/// </summary>
		[Action ("btnSubmitAct:")]
		void btnSubmitAct(NSObject sender)
		{
			if (!CheckRequiredFields ()) {
				return;
			}

			SaveTicketDetails ();

			// With no segment selected, SelectedSegment is -1, which builds the key
			// "ticket.urgency.-1".
			string urgency = Localization.LocStr ($"ticket.urgency.{selectUrgency.SelectedSegment}", "");
			string impact = Localization.LocStr ($"ticket.impact.{selectImpact.SelectedSegment}", "");

			string description = textDescription.StringValue;
			string name = textName.StringValue;
			string email = textEmail.StringValue;
			string phone = textPhoneNumber.StringValue;
			string summary = textSummary.StringValue;

			// The files are read and the service is called off the main thread, and the window
			// closes right away without waiting for the result.
			using (var worker = new BackgroundWorker ()) {
				worker.DoWork += (s, e) => {
					try {
						// Empty arrays and names stand for attachment slots that are not filled.
						byte[] file1 = new byte[0], file2 = new byte[0], file3 = new byte[0];
						string filename1 = String.Empty, filename2 = String.Empty, filename3 = String.Empty;

						if (imagePaths.Count > 0) {
							file1 = File.ReadAllBytes(imagePaths [0]);
							filename1 = Path.GetFileName (imagePaths [0]);
						}

						if (imagePaths.Count > 1) {
							file2 = File.ReadAllBytes (imagePaths [1]);
							filename2 = Path.GetFileName (imagePaths [1]);
						}

						if (imagePaths.Count > 2) {
							file3 = File.ReadAllBytes (imagePaths [2]);
							filename3 = Path.GetFileName (imagePaths [2]);
						}

						String completeDescription = AddAdditionalFieldsToDescription (description, urgency, impact, name, email, phone);
						// The files marked for deletion are removed only if this call returns
						// without throwing.
						guiService.CreateATTicket (summary, completeDescription, urgency, impact, name, email, phone, file1, file2, file3, filename1, filename2, filename3);

						if (filesToDelete != null) {
							foreach (string path in filesToDelete) {
								if (File.Exists (path)) {
									FileUtil.SafeDelete (path);
								}
							}
						}
					} 
					catch (Exception) { 
						// Rethrowing sends the exception to RunWorkerCompleted as e.Error.
						throw;
					}
				};

				// When the worker failed, no message is shown; otherwise a confirmation alert is
				// shown with the brand logo, or the brand icon if there is no logo.
				worker.RunWorkerCompleted += (s, e) => {
					if (e.Error != null) {
						return;
					}
					var alert = new NSAlert () { MessageText = Localization.LocStr ("ticket.submit.confirmation", "") };
					alert.AddButton (Localization.LocStr ("generic.close", ""));

					alert.Icon = (UIBrandManager.Current.PrimaryLogo != null) ? ImageManipulation.ImageToNSImage (UIBrandManager.Current.PrimaryLogo, 176, 176)
						: ImageManipulation.IconToNSImage (UIBrandManager.Current.PrimaryIcon, 176, 176);
					alert.RunModal ();
				};

				worker.RunWorkerAsync ();
			}

			// Runs as soon as the worker starts; the WillClose handler then disposes the window
			// while the upload may still be running.
			Close();
		}

		/// <summary>
		/// Opens the first attachment, the same as btnImg1Action.
		/// </summary>
		[Action ("imageP1Action:")]
		void imageP1Action(NSObject sender)
		{
			Process.Start(imagePaths[0]);
		}

		/// <summary>
		/// Disposes each outlet and sets it to null; the null checks mean a repeat call does
		/// nothing.
		/// </summary>
		void ReleaseDesignerOutlets()
		{
			if (boxDetails != null) {
				boxDetails.Dispose ();
				boxDetails = null;
			}

			if (boxEmail != null) {
				boxEmail.Dispose ();
				boxEmail = null;
			}

			if (boxImpact != null) {
				boxImpact.Dispose ();
				boxImpact = null;
			}

			if (boxName != null) {
				boxName.Dispose ();
				boxName = null;
			}

			if (boxPhoneNumber != null) {
				boxPhoneNumber.Dispose ();
				boxPhoneNumber = null;
			}

			if (boxScreenshots != null) {
				boxScreenshots.Dispose ();
				boxScreenshots = null;
			}

			if (boxSummary != null) {
				boxSummary.Dispose ();
				boxSummary = null;
			}

			if (boxUrgency != null) {
				boxUrgency.Dispose ();
				boxUrgency = null;
			}

			if (btnChooseFile != null) {
				btnChooseFile.Dispose ();
				btnChooseFile = null;
			}

			if (btnImg1 != null) {
				btnImg1.Dispose ();
				btnImg1 = null;
			}

			if (btnImg2 != null) {
				btnImg2.Dispose ();
				btnImg2 = null;
			}

			if (btnImg3 != null) {
				btnImg3.Dispose ();
				btnImg3 = null;
			}

			if (btnP1 != null) {
				btnP1.Dispose ();
				btnP1 = null;
			}

			if (btnP2 != null) {
				btnP2.Dispose ();
				btnP2 = null;
			}

			if (btnP3 != null) {
				btnP3.Dispose ();
				btnP3 = null;
			}

			if (btnSubmit != null) {
				btnSubmit.Dispose ();
				btnSubmit = null;
			}

			if (grpP1 != null) {
				grpP1.Dispose ();
				grpP1 = null;
			}

			if (grpP2 != null) {
				grpP2.Dispose ();
				grpP2 = null;
			}

			if (grpP3 != null) {
				grpP3.Dispose ();
				grpP3 = null;
			}

			if (imageFormLogo != null) {
				imageFormLogo.Dispose ();
				imageFormLogo = null;
			}

			if (imgFormLogo != null) {
				imgFormLogo.Dispose ();
				imgFormLogo = null;
			}

			if (imgP2 != null) {
				imgP2.Dispose ();
				imgP2 = null;
			}

			if (imgP3 != null) {
				imgP3.Dispose ();
				imgP3 = null;
			}

			if (labelDescription != null) {
				labelDescription.Dispose ();
				labelDescription = null;
			}

			if (labelEmail != null) {
				labelEmail.Dispose ();
				labelEmail = null;
			}

			if (labelImpact != null) {
				labelImpact.Dispose ();
				labelImpact = null;
			}

			if (labelMax3Files != null) {
				labelMax3Files.Dispose ();
				labelMax3Files = null;
			}

			if (labelName != null) {
				labelName.Dispose ();
				labelName = null;
			}

			if (labelPhoneNumber != null) {
				labelPhoneNumber.Dispose ();
				labelPhoneNumber = null;
			}

			if (labelScreenshots != null) {
				labelScreenshots.Dispose ();
				labelScreenshots = null;
			}

			if (labelSummary != null) {
				labelSummary.Dispose ();
				labelSummary = null;
			}

			if (labelUrgency != null) {
				labelUrgency.Dispose ();
				labelUrgency = null;
			}

			if (lblP1 != null) {
				lblP1.Dispose ();
				lblP1 = null;
			}

			if (lblP2 != null) {
				lblP2.Dispose ();
				lblP2 = null;
			}

			if (lblP3 != null) {
				lblP3.Dispose ();
				lblP3 = null;
			}

			if (selectImpact != null) {
				selectImpact.Dispose ();
				selectImpact = null;
			}

			if (selectUrgency != null) {
				selectUrgency.Dispose ();
				selectUrgency = null;
			}

			if (textDescription != null) {
				textDescription.Dispose ();
				textDescription = null;
			}

			if (textEmail != null) {
				textEmail.Dispose ();
				textEmail = null;
			}

			if (textName != null) {
				textName.Dispose ();
				textName = null;
			}

			if (textPhoneNumber != null) {
				textPhoneNumber.Dispose ();
				textPhoneNumber = null;
			}

			if (textSummary != null) {
				textSummary.Dispose ();
				textSummary = null;
			}
		}
	}
}
