using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;

namespace Prisanix.Licensing;

/// <summary>
/// Decides the licence state from the configuration size and the licence file.
/// A licence file is XML:
/// <code>
/// &lt;License&gt;
///   &lt;Type&gt;Hardware|Subscription&lt;/Type&gt;
///   &lt;HardwareId&gt;…&lt;/HardwareId&gt;
///   &lt;ExpiresAt&gt;yyyy-MM-dd&lt;/ExpiresAt&gt;  (Subscription only)
///   &lt;Signature&gt;base64&lt;/Signature&gt;
/// &lt;/License&gt;
/// </code>
/// The signature is RSA/SHA-256 (PKCS#1) over the other elements, one "Name=Value" line each in
/// document order, made with the product's private key.
/// </summary>
public static class LicenseEvaluator
{
	/// <summary>
	/// A configuration with more document types than this needs a licence (ServerLicense.Install
	/// checks a licence as for 31 documents).
	/// </summary>
	public const int FreeDocumentCount = 30;

	/// <summary>
	/// The product's licence-signing public key (RSAKeyValue XML). It is not in this repository, so
	/// no licence file verifies: a configuration that needs a licence stays unlicensed.
	/// </summary>
	private const string PublicKeyXml = "";

	public static LicenseEvaluation Evaluate(int documentCount, string licenseXml, string hardwareId, DateTime utcNow)
	{
		var evaluation = new LicenseEvaluation
		{
			DocumentCount = documentCount,
			HardwareId = hardwareId,
			RequiresLicense = documentCount > FreeDocumentCount
		};

		var status = Check(licenseXml, hardwareId, utcNow, evaluation);
		var licensedByFile = status == "Hardware" || status == "Subscription";
		evaluation.IsLicensed = !evaluation.RequiresLicense || licensedByFile;
		evaluation.Status = evaluation.RequiresLicense || licensedByFile ? status : "NotRequired";

		return evaluation;
	}

	private static string Check(string licenseXml, string hardwareId, DateTime utcNow, LicenseEvaluation evaluation)
	{
		if (string.IsNullOrWhiteSpace(licenseXml))
			return "Missing";

		XElement root;
		try
		{
			root = XDocument.Parse(licenseXml).Root;
		}
		catch (Exception)
		{
			return "InvalidXml";
		}

		if (root == null || root.Name.LocalName != "License")
			return "InvalidXml";

		var signature = (string)root.Element("Signature");
		var data = string.Join("\n", root.Elements().Where(e => e.Name.LocalName != "Signature")
			.Select(e => e.Name.LocalName + "=" + e.Value.Trim()));

		evaluation.SignatureValid = VerifySignature(data, signature);
		if (!evaluation.SignatureValid)
			return "InvalidSignature";

		var licensedHardware = ((string)root.Element("HardwareId"))?.Trim();
		if (!string.IsNullOrEmpty(licensedHardware) && !string.Equals(licensedHardware, hardwareId, StringComparison.OrdinalIgnoreCase))
			return "HardwareMismatch";

		var type = ((string)root.Element("Type"))?.Trim();
		if (string.Equals(type, "Subscription", StringComparison.OrdinalIgnoreCase))
		{
			if (!DateTime.TryParse((string)root.Element("ExpiresAt"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var expiresAt))
				return "InvalidXml";

			evaluation.ExpiresAt = expiresAt;
			return utcNow > expiresAt ? "Expired" : "Subscription";
		}

		// A hardware licence names the machine it is for.
		return string.IsNullOrEmpty(licensedHardware) ? "HardwareMismatch" : "Hardware";
	}

	private static bool VerifySignature(string data, string signature)
	{
		if (string.IsNullOrEmpty(PublicKeyXml) || string.IsNullOrWhiteSpace(signature))
			return false;

		try
		{
			using var rsa = RSA.Create();
			rsa.FromXmlString(PublicKeyXml);
			return rsa.VerifyData(Encoding.UTF8.GetBytes(data), Convert.FromBase64String(signature.Trim()), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
		}
		catch (Exception)
		{
			return false;
		}
	}
}
