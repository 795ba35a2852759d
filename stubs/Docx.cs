// Stand-ins' .docx: the paragraphs' text of word/document.xml, read and written. Only what the
// Word and service stand-ins need; no formatting, comments or notes.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

static class Docx
{
    static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public static string[] Read(byte[] docx)
    {
        // Only paragraphs directly under the body are read, so text inside tables is dropped,
        // whereas Word opens it.
        using (var zip = new ZipArchive(new MemoryStream(docx), ZipArchiveMode.Read))
        using (var s = zip.GetEntry("word/document.xml").Open())
            return XDocument.Load(s).Descendants(W + "body").Elements(W + "p")
                .Select(p => string.Concat(p.Descendants(W + "t").Select(t => t.Value))).ToArray();
    }

    public static byte[] Write(IEnumerable<string> paras)
    {
        var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            Entry(zip, "[Content_Types].xml", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\">"
                + "<Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/>"
                + "<Default Extension=\"xml\" ContentType=\"application/xml\"/>"
                + "<Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/>"
                + "</Types>");
            Entry(zip, "_rels/.rels", "<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>"
                + "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\">"
                + "<Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/>"
                + "</Relationships>");
            var body = new XElement(W + "body", paras.Select(p => new XElement(W + "p",
                new XElement(W + "r", new XElement(W + "t", new XAttribute(XNamespace.Xml + "space", "preserve"), p)))));
            Entry(zip, "word/document.xml", new XDocument(new XElement(W + "document", new XAttribute(XNamespace.Xmlns + "w", W), body)).ToString());
        }
        return ms.ToArray();
    }

    static void Entry(ZipArchive zip, string name, string xml)
    {
        using (var w = new StreamWriter(zip.CreateEntry(name).Open(), new UTF8Encoding(false))) w.Write(xml);
    }
}
