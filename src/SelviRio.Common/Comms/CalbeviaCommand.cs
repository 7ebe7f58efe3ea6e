/*
 * Serializable message pairing a sender's endpoint identity with a text entry.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Messaging;

namespace SelviRio.Common.Comms
{
    [Serializable]
    public class CalbeviaCommand
    {
        public EndPointIdentityData Source;
        public string Entry;
    }
}
