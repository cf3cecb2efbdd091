// Stand-in for the legacy TLS types of Mono.Security that Debian's xsp4 was built against and that Debian's
// Mono no longer ships: with it beside xsp4.exe and in the site's bin/, xsp4 loads and serves plain HTTP.
// It does no TLS: xsp4's --https stops with NotSupportedException.
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

[assembly: AssemblyVersion("4.0.0.0")]

namespace Mono.Security.Protocol.Tls
{
	public delegate AsymmetricAlgorithm PrivateKeySelectionCallback(X509Certificate certificate, string targetHost);

	public delegate bool CertificateValidationCallback(X509Certificate certificate, int[] certificateErrors);

	public enum SecurityProtocolType
	{
		Default = -1073741824,
		Ssl2 = 12,
		Ssl3 = 48,
		Tls = 192
	}

	public abstract class SslStreamBase : MemoryStream
	{
		public int CipherStrength { get; }
		public int KeyExchangeStrength { get; }
	}

	public class SslServerStream : SslStreamBase
	{
		public SslServerStream(Stream stream, X509Certificate certificate, bool clientCertificateRequired, bool ownsStream)
		{
			throw new NotSupportedException("This stand-in of Mono.Security does no TLS");
		}

		public CertificateValidationCallback ClientCertValidationDelegate { get; set; }
		public PrivateKeySelectionCallback PrivateKeyCertSelectionDelegate { get; set; }
	}
}
