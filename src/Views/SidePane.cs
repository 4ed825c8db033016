namespace PdfApp.Views;

/// <summary>The left rail's pane, chosen from one ordered enum.</summary>
public enum SidePane { None, Bookmarks, Pages, Comments, Attachments, Signatures }
