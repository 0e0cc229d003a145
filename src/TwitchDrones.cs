/*
 * Plain data classes: the nested Twitch EventSub redemption notification (message, payload, event,
 * reward) and the mod's own records for drone rewards, queued spawns, spawned drones, chatters and
 * chat lines.
 */
using System;
using System.Net.WebSockets;
using BepInEx;
using UnityEngine;
using RoR2;
using RoR2.UI;

namespace TwitchDrones
{
    //------ JSON Models for Twitch EventSub Redemption ------
    [Serializable]
    public class RewardInfo { public string id; public string title; }
    [Serializable]
    public class RedemptionEvent
    {
        public string id;
        /// <summary>
        /// These field names keep the snake_case spelling of the EventSub JSON keys, so they should
        /// stay as written for the JSON to map onto them.
        /// </summary>
        public string user_id;
        public string user_login;
        public string user_name;
        public string user_input;
        public RewardInfo reward;
    }
    /// <summary>
    /// The @ prefix lets the field be named event, a C# keyword, so it matches the JSON key.
    /// </summary>
    [Serializable]
    public class RedemptionPayload { public RedemptionEvent @event; }
    [Serializable]
    public class RedemptionMessage { public RedemptionPayload payload; }

    //------ Internal Data Structures ------
    public class DroneReward
    {
        public string Name;
        public int    Cost;
        public string Master;
    }
    public class PendingSpawn
    {
        public string UserId;
        public string UserName;
        public string Master;
        public string RedemptionId;
        public string RewardId;
    }
    public class DroneEntry
    {
        public CharacterMaster Master;
        public string UserName;
        public string UserId;
    }
    public class ChatterInfo { public string Id; public string Name; }
    public class ChatLine
    {
        public string UserId;
        public string Text;
        public float  Time;
    }
}
