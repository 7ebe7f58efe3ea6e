/*
 * Moves an HTTP URL reservation from one port to another, taking the old port, new port, host name
 * and service name as arguments. It deletes the reservation for the old URL and then registers the
 * same path on the new port for the world SID's account, writing each result message with its URL.
 */
using SelviRio.Common;
using System;
using System.Security.Principal;

namespace SelviRio.Service.Ports 
{
  class Program
  {
    static void Main ( string[] args )
    {
      if(args.Length < 4)
      {
        Console.Error.WriteLine( "Missing arguments." );
        return;
      }

      // Both results are combined with &=, so a single non-numeric or out-of-range port (over
      // 65535) marks the arguments invalid.
      var parseRes = ushort.TryParse( args[0], out ushort oldPort );
      parseRes &= ushort.TryParse( args[1], out ushort port );
      var hostName = args[2];
      var serviceName = args[3];

      if(!parseRes || String.IsNullOrWhiteSpace(hostName) || String.IsNullOrWhiteSpace(serviceName))
      {
        Console.Error.WriteLine( "Invalid arguments." );
        return;
      }

      var url = $"http://{hostName}:{oldPort}/{serviceName}/";

      var res = NetshUtils.DeleteURLACL( url );

      // A failed delete ends the run before the new port is registered.
      if(res.IsFail)
      {
        Console.Error.WriteLine( $"{res.Message} {url}" );
        return;
      }
      else Console.Out.WriteLine( $"{res.Message} {url}" );

      // The world SID is translated to its account name, whose string form is passed to the
      // registration.
      NTAccount account = new SecurityIdentifier( WellKnownSidType.WorldSid, null ).Translate( typeof(NTAccount) ) as NTAccount;
      url = $"http://{hostName}:{port}/{serviceName}/";

      res = NetshUtils.RegisterURLACL( url, account.Value );

      if(res.IsFail)
      {
        Console.Error.WriteLine( $"{res.Message} {url}\n" );
        return;
      }
      else Console.Out.WriteLine( $"{res.Message} {url}\n" );
    }
  }
}
