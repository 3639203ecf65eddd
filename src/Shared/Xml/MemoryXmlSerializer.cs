/*
 * Serializes a value of T to XML text in memory, with switches to drop the XML declaration,
 * indent, and drop the default xsi and xsd namespace declarations.
 */
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace Oblatix.ManicTime.Shared.Xml
{
  /// <summary>
  /// Serializes to UTF-8 XML in memory and gives the text.
  /// </summary>
  public class MemoryXmlSerializer<T>
  {
    private static readonly XmlSerializer _serializer = new(typeof(T));

    public string Serialize(T value, bool omitXmlDeclaration, bool indent, bool omitNamespaces)
    {
      using var stream = new MemoryStream();
      // UTF8Encoding(false) writes no byte-order mark, so the returned string never begins with
      // U+FEFF.
      var settings = new XmlWriterSettings
      {
        Encoding = new UTF8Encoding(false),
        OmitXmlDeclaration = omitXmlDeclaration,
        Indent = indent
      };
      using (var writer = XmlWriter.Create(stream, settings))
      {
        var namespaces = omitNamespaces ? new XmlSerializerNamespaces(new[] { XmlQualifiedName.Empty }) : null;
        _serializer.Serialize(writer, value, namespaces);
      }
      // The writer is disposed before ToArray, so all of its buffered output has reached the
      // stream.
      return Encoding.UTF8.GetString(stream.ToArray());
    }
  }
}
