/*
 * Console tool that prepares HTTP.sys for the service's HTTPS API. It takes the latest-expiring
 * certificate in the machine store whose common name is the subject, or creates and stores a
 * self-signed one, binds it to the port on all addresses and reserves the API URL for the world
 * group. Each netsh step deletes the earlier entry first, so the tool can be run again. Errors go
 * to standard error and end the run.
 */
using SelviRio.Common;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509;
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace SelviRio.Service.Certificates
{
  class Program
  {
    // Names the SelviRio service's API to HTTP.sys in the certificate binding.
    static readonly Guid AppId = new Guid( "4f0c3a8e-6b1d-4a52-9d7e-2c5b8f1e7a90" );

    // The name the service's status check looks for when no subject is configured.
    const string DefaultSubject = "SelviRioIntegrationService";

    static void Main ( string[] args )
    {
      if(args.Length < 3)
      {
        Console.Error.WriteLine( "Missing arguments." );
        return;
      }

      // "<subject> <port> <host> <service>"; an empty subject leaves only the last three.
      var subject = args.Length > 3 && !String.IsNullOrWhiteSpace( args[0] ) ? args[0] : DefaultSubject;
      // Arguments are read from the end, so "8443 myhost api" and "MySubject 8443 myhost api" both
      // give port 8443, host myhost and service api; the first falls back to DefaultSubject.
      var parseRes = ushort.TryParse( args[args.Length - 3], out ushort port );
      var hostName = args[args.Length - 2];
      var serviceName = args[args.Length - 1];

      // The port must parse as an unsigned 16-bit value other than 0, so only 1 to 65535 pass.
      if(!parseRes || port == 0 || String.IsNullOrWhiteSpace(hostName) || String.IsNullOrWhiteSpace(serviceName))
      {
        Console.Error.WriteLine( "Invalid arguments." );
        return;
      }

      X509Certificate2 certificate;
      try
      {
        // A new certificate is made only when no stored certificate has the subject as its common
        // name.
        certificate = CertificateUtils.FindCertificates( subject ).OrderByDescending( c => c.NotAfter ).FirstOrDefault() ?? CreateCertificate( subject );
      }
      catch(Exception ex)
      {
        Console.Error.WriteLine( $"Could not create a certificate for {subject}. {ex.Message}" );
        return;
      }

      // A binding left from an earlier certificate is replaced.
      NetshUtils.DeleteSSLCertificate( port );
      var res = NetshUtils.RegisterSSLCertificate( port, certificate.Thumbprint, AppId );

      // A failed binding stops the run before the URL is reserved.
      if(res.IsFail)
      {
        Console.Error.WriteLine( $"{res.Message} 0.0.0.0:{port}" );
        return;
      }
      else Console.Out.WriteLine( $"{res.Message} 0.0.0.0:{port} CN={subject} {certificate.Thumbprint}" );

      // The world SID is translated to that group's local account name, so the reservation names
      // the group in whatever language the system uses.
      NTAccount account = new SecurityIdentifier( WellKnownSidType.WorldSid, null ).Translate( typeof(NTAccount) ) as NTAccount;
      var url = $"https://{hostName}:{port}/{serviceName}/";

      NetshUtils.DeleteURLACL( url );
      res = NetshUtils.RegisterURLACL( url, account.Value );

      if(res.IsFail)
      {
        Console.Error.WriteLine( $"{res.Message} {url}\n" );
        return;
      }
      else Console.Out.WriteLine( $"{res.Message} {url}\n" );
    }

    // A self-signed certificate for the subject, valid for ten years, stored with its key in the
    // local machine's personal store.
    static X509Certificate2 CreateCertificate ( string subject )
    {
      var random = new SecureRandom();
      var keyPairGenerator = new RsaKeyPairGenerator();
      keyPairGenerator.Init( new KeyGenerationParameters( random, 2048 ) );
      var keyPair = keyPairGenerator.GenerateKeyPair();
      var name = new X509Name( $"CN={subject}" );
      var generator = new X509V3CertificateGenerator();
      generator.SetSerialNumber( BigIntegers.CreateRandomInRange( BigInteger.One, BigInteger.Two.Pow( 63 ), random ) );
      generator.SetSubjectDN( name );
      generator.SetIssuerDN( name );
      // Starting a day back makes the certificate valid at once even where a clock lags by up to a
      // day.
      generator.SetNotBefore( DateTime.UtcNow.AddDays( -1 ) );
      generator.SetNotAfter( DateTime.UtcNow.AddYears( 10 ) );
      generator.SetPublicKey( keyPair.Public );
      generator.AddExtension( X509Extensions.KeyUsage, false, new KeyUsage( KeyUsage.DigitalSignature | KeyUsage.KeyEncipherment ) );
      var created = generator.Generate( new Asn1SignatureFactory( "SHA256WITHRSA", keyPair.Private, random ) );

      var pkcs12 = new Pkcs12StoreBuilder().Build();
      pkcs12.SetKeyEntry( subject, new AsymmetricKeyEntry( keyPair.Private ), new[] { new X509CertificateEntry( created ) } );
      using(var stream = new MemoryStream())
      {
        pkcs12.Save( stream, new char[0], random );
        // MachineKeySet with PersistKeySet keeps the private key in the machine key store after
        // this process ends, where the SSL binding needs it.
        var certificate = new X509Certificate2( stream.ToArray(), "", X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.PersistKeySet );
        var store = new X509Store( StoreName.My, StoreLocation.LocalMachine );
        store.Open( OpenFlags.ReadWrite );
        store.Add( certificate );
        store.Close();
        return certificate;
      }
    }
  }
}
