/*
 * Holds one SNMPv3 user's engine id, security name, authentication settings and privacy settings,
 * built by ConvertToPeers and searched by FindPeer. Each constructor chains to the next simpler
 * one. Any field the caller leaves out keeps its default from the parameterless constructor: an
 * empty octet string or a None protocol.
 */
using SnmpSharpNet;
using System;

namespace BRARETIA.SnmpToEws.Objects
{
    public class USMPeer
    {
        protected OctetString _engineId;
        protected OctetString _securityName;
        protected AuthenticationDigests _authenticationType;
        protected PrivacyProtocols _privacyType;
        protected OctetString _authenticationSecret;
        protected OctetString _privacySecret;

        public USMPeer()
        {
            _engineId = new OctetString();
            _securityName = new OctetString();
            _authenticationType = AuthenticationDigests.None;
            _authenticationSecret = new OctetString();
            _privacyType = PrivacyProtocols.None;
            _privacySecret = new OctetString();
        }

        /// <summary>
        /// Fills the empty strings made by this() through Set instead of replacing the fields.
        /// </summary>
        public USMPeer(OctetString engineId, OctetString securityName) : this()
        {
            _engineId.Set(engineId);
            _securityName.Set(securityName);
        }

        public USMPeer(OctetString engineId, OctetString securityName, AuthenticationDigests authDigest, OctetString authSecret)
            : this(engineId, securityName)
        {
            _authenticationType = authDigest;
            _authenticationSecret.Set(authSecret);
        }

        public USMPeer(OctetString engineId, OctetString securityName,
            AuthenticationDigests authDigest, OctetString authSecret,
            PrivacyProtocols privType, OctetString privSecret)
            : this(engineId, securityName, authDigest, authSecret)
        {
            _privacyType = privType;
            _privacySecret.Set(privSecret);
        }

        /// <summary>
        /// Uses OctetString equality, whereas FindPeer compares the ToString text.
        /// </summary>
        public bool IsMatch(OctetString engineId, OctetString securityname)
        {
            if (_engineId.Equals(engineId) && _securityName.Equals(securityname))
                return true;
            return false;
        }
        /// <summary>
        /// Matches only peers stored without an engine id, so a peer that has one is never matched
        /// by name alone.
        /// </summary>
        public bool IsMatch(OctetString securityname)
        {
            if (_engineId.Length == 0 && _securityName.Equals(securityname))
                return true;
            return false;
        }
        /// <summary>
        /// These getters return the internal OctetString objects, so changes made through them
        /// alter this peer; only the two protocol types have setters.
        /// </summary>
        public OctetString EngineId { get { return _engineId; } }
        public OctetString SecurityName { get { return _securityName; } }
        public AuthenticationDigests AuthenticationType { get { return _authenticationType; } set { _authenticationType = value; } }
        public PrivacyProtocols PrivacyType { get { return _privacyType; } set { _privacyType = value; } }
        public OctetString AuthenticationSecret { get { return _authenticationSecret; } }
        public OctetString PrivacySecret { get { return _privacySecret; } }



    }
}
