/*
 * Signs an XML file in place with an enveloped XML-DSig signature made with an embedded RSA
 * private key, and checks such a signature with the embedded public key. Sign loads the file with
 * whitespace kept, strips existing Signature elements, signs the whole document, appends the new
 * Signature under the root and saves over the same path. Verify reloads the file, takes the first
 * Signature element and checks it, turning any failure into false. Both build their RSA key
 * through RSAParametersFromXmlString, which reads the RSAKeyValue XML layout into RSAParameters.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Autorun.Configuration
{
    public class SecureXml
  {
    /// <summary>
    /// Public half of the key pair in RSAKeyValue XML, loaded by Verify; it must pair with
    /// DEFPRIVATEKEY for signatures made by Sign to check as valid.
    /// </summary>
    private const string DEFPUBLICKEY = "<RSAKeyValue><Modulus>npIpx0JhOHrRyYLYe4RnPh4ZcyjR4Fq3bvzTkPf/buiGX6zskYZVu85+Z+XlQWrfpU1oIU8UbjQWvTewLkttVx47CjrZg6Oxkw+nBSBhxBBx5wLFbpo0M2kW3mWhr3BPS+Zre4EuvmpP67ummOdH11u+go+l5K89GL9xq1HQ9+0=</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
    /// <summary>
    /// Key read by Sign in the same layout; besides Modulus and Exponent it carries the P, Q, DP,
    /// DQ, InverseQ and D values that signing needs.
    /// </summary>
    private const string DEFPRIVATEKEY = "<RSAKeyValue><Modulus>PRIVATE_KEY_PLACEHOLDER</Modulus><Exponent>AQAB</Exponent><P>PLACEHOLDER</P><Q>PLACEHOLDER</Q><DP>PLACEHOLDER</DP><DQ>PLACEHOLDER</DQ><InverseQ>PLACEHOLDER</InverseQ><D>PLACEHOLDER</D></RSAKeyValue>";

    public void Sign(string xmlToSign)
    {
      XmlDocument doc = new XmlDocument();
      // Whitespace is kept so the signed content matches what Verify later reads, since Verify
      // also loads with this flag.
      doc.PreserveWhitespace = true;
      doc.Load(xmlToSign);
      // Earlier signatures are removed first, so a re-signed file carries only the Signature that
      // Verify picks as the first one.
      this.RemoveSignature(doc);
      // ProviderType 1 selects the PROV_RSA_FULL provider type; Verify uses the same setting.
      RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider(new CspParameters() { ProviderType = 1 });
      this.RSAParametersFromXmlString(cryptoServiceProvider, DEFPRIVATEKEY);
      SignedXml signedXml = new SignedXml(doc);
      signedXml.SigningKey = cryptoServiceProvider;
      Reference reference = new Reference();
      // An empty Uri makes the reference cover the whole document that contains the signature.
      reference.Uri = string.Empty;
      // The enveloped transform leaves the Signature element out of the digest, so appending it
      // after signing does not change what was signed.
      XmlDsigEnvelopedSignatureTransform signatureTransform = new XmlDsigEnvelopedSignatureTransform();
      reference.AddTransform(signatureTransform);
      signedXml.AddReference(reference);
      signedXml.ComputeSignature();
      XmlElement xml = signedXml.GetXml();
      // ImportNode brings the Signature element into this document so it can become the root's
      // last child; Save then overwrites the input path.
      doc.DocumentElement.AppendChild(doc.ImportNode(xml, true));
      doc.Save(xmlToSign);
    }

    /// <summary>
    /// Deletes the first element named Signature until the list is empty; the list from
    /// GetElementsByTagName reflects removals, so Count falls to zero. With no match, indexing
    /// yields null, the call throws and the empty catch leaves the document unchanged.
    /// </summary>
    private void RemoveSignature(XmlDocument xmlDoc)
    {
      try
      {
        XmlNodeList elementsByTagName = xmlDoc.GetElementsByTagName("Signature");
        do
        {
          elementsByTagName[0].ParentNode.RemoveChild(elementsByTagName[0]);
        }
        while (elementsByTagName.Count > 0);
      }
      catch (Exception ex)
      {
      }
    }

    /// <summary>
    /// Returns true only when the first Signature element checks out against the embedded public
    /// key; a missing file, malformed XML or no Signature element (LoadXml then gets null and
    /// throws) all end in the catch and give false.
    /// </summary>
    public bool Verify(string xmlToVerify)
    {
      bool verified;
      try
      {
        XmlDocument xmlDocument = new XmlDocument();
        xmlDocument.PreserveWhitespace = true;
        xmlDocument.Load(xmlToVerify);
        RSACryptoServiceProvider cryptoServiceProvider = new RSACryptoServiceProvider(new CspParameters() { ProviderType = 1 });
        this.RSAParametersFromXmlString(cryptoServiceProvider, DEFPUBLICKEY);
        SignedXml signedXml = new SignedXml(xmlDocument);
        XmlNodeList elementsByTagName = xmlDocument.GetElementsByTagName("Signature");
        signedXml.LoadXml((XmlElement) elementsByTagName[0]);
        // With an explicit key, the check uses that key rather than any KeyInfo in the signature;
        // Sign adds no KeyInfo.
        verified = signedXml.CheckSignature(cryptoServiceProvider);
      }
      catch (Exception ex)
      {
        verified = false;
      }
      return verified;
    }

    /// <summary>
    /// Fills RSAParameters by hand from an RSAKeyValue string and imports them into rsa. Each known
    /// child is Base64-decoded into its field, empty text leaves the field null, and unknown
    /// children are skipped. Any other root name throws; bad Base64 makes FromBase64String throw,
    /// which Sign lets propagate and Verify turns into false.
    /// </summary>
    private void RSAParametersFromXmlString(RSA rsa, string xmlString)
    {
      RSAParameters parameters = new RSAParameters();
      XmlDocument xmlDocument = new XmlDocument();
      xmlDocument.LoadXml(xmlString);
      if (xmlDocument.DocumentElement.Name.Equals("RSAKeyValue"))
      {
        foreach (XmlNode childNode in xmlDocument.DocumentElement.ChildNodes)
        {
          switch (childNode.Name)
          {
            case "D":
              parameters.D = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "Modulus":
              parameters.Modulus = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "Exponent":
              parameters.Exponent = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "P":
              parameters.P = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "Q":
              parameters.Q = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "DP":
              parameters.DP = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "DQ":
              parameters.DQ = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            case "InverseQ":
              parameters.InverseQ = string.IsNullOrEmpty(childNode.InnerText) ? null : Convert.FromBase64String(childNode.InnerText);
              continue;
            default:
              continue;
          }
        }
      }
      else
        throw new Exception("Invalid XML RSA key.");
      // With only Modulus and Exponent set this gives a public-only key, which is all Verify
      // needs; Sign needs the private fields filled.
      rsa.ImportParameters(parameters);
    }
  }
}
