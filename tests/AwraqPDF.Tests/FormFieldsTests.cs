using Avalonia;
using PdfApp.Views;

namespace PdfApp.Tests;

public class FormFieldsTests
{
    [Fact]
    public void FieldsAreReadAndNewValuesApplied()
    {
        var blank = Samples.Pdf("form");
        SavedAnnotation[] fields =
        [
            new SavedNewField(0, new Rect(0.1, 0.2, 0.3, 0.04), FieldKind.Text, "Name", ["Ann"], [], 0, "", 12, null),
            new SavedNewField(0, new Rect(0.1, 0.3, 0.04, 0.04), FieldKind.CheckBox, "Agree", ["Off"], [], 0, "Yes", 0, null),
            new SavedNewField(0, new Rect(0.1, 0.4, 0.3, 0.04), FieldKind.ComboBox, "Size",
                ["S"], [new FieldOption("S", "Small"), new FieldOption("L", "Large")], FormField.ComboFlag, "", 12, null),
            new SavedNewField(0, new Rect(0.5, 0.3, 0.04, 0.04), FieldKind.Radio, "Pick", ["Off"], [], 0, "On", 0, null),
        ];
        var form = PdfAnnotationWriter.WriteToBytes(blank, fields);
        var read = FormFields.Read(form).ToDictionary(f => f.Name);
        Assert.Equal(FieldKind.Text, read["Name"].Kind);
        Assert.Equal(["Ann"], read["Name"].Value);
        Assert.Equal(FieldKind.CheckBox, read["Agree"].Kind);
        Assert.Equal(FieldKind.ComboBox, read["Size"].Kind);
        Assert.Equal("Large", read["Size"].Display("L"));
        Assert.Equal(["Off"], read["Pick"].Value);
        Assert.Equal(0.2, read["Name"].Widgets[0].Area.Y, 2);

        var filled = PdfAnnotationWriter.WriteToBytes(form,
        [
            new SavedFieldValue("Name", ["Bob"], []),
            new SavedFieldValue("Agree", ["Yes"], []),
            new SavedFieldValue("Size", ["L"], []),
        ]);
        read = FormFields.Read(filled).ToDictionary(f => f.Name);
        Assert.Equal(["Bob"], read["Name"].Value);
        Assert.Equal(["Yes"], read["Agree"].Value);
        Assert.Equal(["L"], read["Size"].Value);

        var xfdf = FormFields.ExportXfdf(read.Values.Select(f => (f.Name, f.Value)), "form.pdf");
        Assert.Equal(["Bob"], FormFields.ReadXfdf(xfdf)["Name"]);
    }
}
