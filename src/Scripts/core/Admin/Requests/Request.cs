/*
 * Defines the base request record that item, delivery and multi-item requests derive from, holding
 * giver, reward, timing and status fields. Each subclass copy constructor repeats the same
 * field-by-field copy. Both base completion checks return false, so a request can only complete
 * through an override.
 */
using System;
using System.Xml.Serialization;
using Dallalor.Core.DataObjects;
using Dallalor.Player;
using UnityEngine;

namespace Dallalor.Core
{
    /// <summary>
    /// XmlSerializer only recognises derived types listed here, so a request subclass left off this
    /// list cannot be serialised through a Request-typed field.
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(RequestCreation))]
    [XmlInclude(typeof(RequestDecorate))]
    [XmlInclude(typeof(RequestDelivery))]
    [XmlInclude(typeof(RequestItem))]
    [XmlInclude(typeof(RequestItemMultiple))]
    [XmlInclude(typeof(RequestWeedPull))]
    public class Request
    {
        public string giver = "";
        public string reward = "";
        public bool specialReward = false;
        public int cashReward = 0;
        public string instanceSetting;
        public string statIncrement;

        public RequestStatus status = RequestStatus.Pending;
        public int duration = -1;
        public int startDay = -1;

        #region Constructors
        /// <summary>
        /// Copies the same fields the subclass copy constructors copy; status is not among them and
        /// keeps its default of Pending.
        /// </summary>
        public Request(Request copyFrom)
        {
            this.giver = copyFrom.giver;
            this.reward = copyFrom.reward;
            this.specialReward = copyFrom.specialReward;
            this.cashReward = copyFrom.cashReward;

            this.duration = copyFrom.duration;
            this.startDay = copyFrom.startDay;
            this.statIncrement = copyFrom.statIncrement;
            this.instanceSetting = copyFrom.instanceSetting;
        }

        public Request()
        {
        }
        #endregion

        #region Public Functions
		/// <summary>
		/// Check if request is complete
		/// </summary>
		/// <param name="avatar"></param>
		/// <returns></returns>
		public virtual bool CanComplete(Player.Avatar avatar)
        {
            return false;
        }

        /// <summary>
        /// The item, delivery and multi-item requests in these files don't override this overload,
        /// so for them it returns false.
        /// </summary>
        public virtual bool CanComplete(Character.VillagerData villager)
        {
            return false;
        }
        #endregion
    }

    public struct RequestReason
    {
        public string type;
        public string reason;
        public RequestReason(string type, string reason)
        {
            this.type = type;
            this.reason = reason;
        }
    }
}
