/*
 * Carries a body's network id from a client to the server, where the receiver finds that body's
 * JumpDamageStrikeBodyBehavior and runs SpurPatches.Discharge on it. Off the server, or when the
 * object or component is missing, nothing happens.
 */
using R2API.Networking.Interfaces;
using RoR2.Items;
using UnityEngine.Networking;

namespace SpurRework
{
    public class RequestDischargeMessage : INetMessage
    {
        private NetworkInstanceId bodyId;

        /// <summary>
        /// The empty constructor lets the receiving side build the message before Deserialize fills
        /// bodyId.
        /// </summary>
        public RequestDischargeMessage() { }

        public RequestDischargeMessage(NetworkInstanceId bodyId)
        {
            this.bodyId = bodyId;
        }

        public void Serialize(NetworkWriter writer)
        {
            writer.Write(bodyId);
        }

        public void Deserialize(NetworkReader reader)
        {
            bodyId = reader.ReadNetworkId();
        }

        public void OnReceived()
        {
            var bodyObject = NetworkServer.active ? NetworkServer.FindLocalObject(bodyId) : null;
            var behavior = bodyObject ? bodyObject.GetComponent<JumpDamageStrikeBodyBehavior>() : null;
            if (behavior)
            {
                SpurPatches.Discharge(behavior);
            }
        }
    }
}
