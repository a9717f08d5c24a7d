// Stand-in for Titanium.Web.Proxy, which is not served here: certificates for decrypting HTTPS, made
// with BouncyCastle (CertificateRequest does not work under Mono). See ProxyServer.cs.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace Titanium.Web.Proxy.Network
{
	public enum CertificateEngine
	{
		BouncyCastle,
		DefaultWindows
	}

	public class CertificateManager
	{
		/// <summary>
		/// Host certificates stay here for the manager's lifetime and are never evicted, whereas
		/// Titanium drops cached host certificates after its cache timeout.
		/// </summary>
		readonly ConcurrentDictionary<string, X509Certificate2> hostCertificates = new ConcurrentDictionary<string, X509Certificate2>();

		public CertificateEngine CertificateEngine { get; set; }
		public X509Certificate2 RootCertificate { get; set; }

		/// <summary>Makes a self-signed root in memory; nothing is persisted.</summary>
		public void CreateRootCertificate(bool persistToFile) => RootCertificate = MakeCertificate("CacheProxy Stand-in Root", null);

		/// <summary>A certificate for the host signed by RootCertificate, kept for reuse.</summary>
		internal X509Certificate2 CertificateFor(string host) => hostCertificates.GetOrAdd(host, h => MakeCertificate(h, RootCertificate));

		static X509Certificate2 MakeCertificate(string name, X509Certificate2 issuer)
		{
			var random = new SecureRandom();
			var keyGenerator = new RsaKeyPairGenerator();
			keyGenerator.Init(new KeyGenerationParameters(random, 2048));
			var keys = keyGenerator.GenerateKeyPair();
			var subject = new X509Name("CN=" + name);
			var generator = new X509V3CertificateGenerator();
			generator.SetSerialNumber(new BigInteger(64, random));
			generator.SetSubjectDN(subject);
			generator.SetIssuerDN(issuer == null ? subject : DotNetUtilities.FromX509Certificate(issuer).SubjectDN);
			generator.SetNotBefore(DateTime.UtcNow.AddDays(-1));
			generator.SetNotAfter(DateTime.UtcNow.AddYears(issuer == null ? 10 : 1));
			generator.SetPublicKey(keys.Public);
			if (issuer == null)
			{
				generator.AddExtension(X509Extensions.BasicConstraints, true, new BasicConstraints(true));
				generator.AddExtension(X509Extensions.KeyUsage, true, new KeyUsage(KeyUsage.KeyCertSign | KeyUsage.CrlSign));
			}
			else
				generator.AddExtension(X509Extensions.SubjectAlternativeName, false, new GeneralNames(new GeneralName(GeneralName.DnsName, name)));
			var signer = issuer == null ? keys.Private : DotNetUtilities.GetRsaKeyPair((RSA)issuer.PrivateKey).Private;
			var certificate = generator.Generate(new Asn1SignatureFactory("SHA256WITHRSA", signer));
			var store = new Pkcs12StoreBuilder().Build();
			store.SetKeyEntry(name, new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
			var pfx = new MemoryStream();
			var password = Guid.NewGuid().ToString().ToCharArray();
			store.Save(pfx, password, random);
			return new X509Certificate2(pfx.ToArray(), new string(password), X509KeyStorageFlags.Exportable);
		}
	}
}
