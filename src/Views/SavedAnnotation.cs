namespace PdfApp.Views;

// A finished mark to be written into the saved file as a standard annotation.
internal abstract record SavedAnnotation(int Page);
