// Stand-in for the game Risk of Rain 2 (RoR2, RoR2.UI, RoR2.ExpansionManagement): a small catalog
// of master prefabs, the run, characters and teams that the host sets up, a two-language name
// table, and a dialog box that prints to the console. Not the game: nothing moves or fights.
// Only the members the plug-in calls, plus the few setters the host's part needs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using RoR2.ExpansionManagement;
using UnityEngine;

namespace RoR2.ExpansionManagement
{
    public class ExpansionDef
    {
        public string name;
    }

    public static class ExpansionCatalog
    {
        public static readonly ExpansionDef[] expansionDefs = { new ExpansionDef { name = "DLC1" } };
    }

    public class ExpansionRequirementComponent : MonoBehaviour
    {
        public ExpansionDef requiredExpansion;
    }
}

namespace RoR2
{
    public static class RoR2Application
    {
        // Fired by the host once the game has loaded.
        public static Action onLoad;
    }

    public static class Language
    {
        // Set by the host: "en" or "ru".
        public static string currentLanguageName { get; set; } = "en";

        private static readonly Dictionary<string, string[]> names = new Dictionary<string, string[]>
        {
            { "DRONE_GUNNER_BODY_NAME", new[] { "Gunner Drone", "Дрон-стрелок" } },
            { "DRONE_HEALING_BODY_NAME", new[] { "Healing Drone", "Дрон-медик" } },
            { "DRONE_MISSILE_BODY_NAME", new[] { "Missile Drone", "Ракетный дрон" } },
            { "FLAMEDRONE_BODY_NAME", new[] { "Incinerator Drone", "Дрон-огнемёт" } },
            { "EMERGENCYDRONE_BODY_NAME", new[] { "Emergency Drone", "Дрон скорой помощи" } },
            { "EQUIPMENTDRONE_BODY_NAME", new[] { "Equipment Drone", "Дрон со снаряжением" } },
            { "MEGADRONE_BODY_NAME", new[] { "TC-280 Prototype", "Прототип TC-280" } },
            { "DRONE_BACKUP_BODY_NAME", new[] { "Back-up Drone", "Резервный дрон" } },
            { "SCRAPDRONE_BODY_NAME", new[] { "Scrap Drone", "Дрон-утилизатор" } },
            { "TURRET1_BODY_NAME", new[] { "Gunner Turret", "Турель-стрелок" } },
            { "COMMANDO_BODY_NAME", new[] { "Commando", "Коммандос" } },
        };

        // An unknown token comes back as it is.
        public static string GetString(string token)
        {
            if (token == null || !names.TryGetValue(token, out var pair)) return token;
            return currentLanguageName.StartsWith("ru", StringComparison.OrdinalIgnoreCase) ? pair[1] : pair[0];
        }
    }

    public enum TeamIndex { Neutral, Player, Monster }

    public class Run : MonoBehaviour
    {
        // Set by the host when a run starts and cleared when it ends.
        public static Run instance { get; set; }
        public static Action<Run> onRunStartGlobal;
        public readonly HashSet<ExpansionDef> enabledExpansions = new HashSet<ExpansionDef>();

        public bool IsExpansionEnabled(ExpansionDef expansionDef) => enabledExpansions.Contains(expansionDef);
    }

    public class CharacterBody : MonoBehaviour
    {
        public string baseNameToken;
        public CharacterMaster master;
    }

    public class CharacterMaster : MonoBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex;
        private CharacterBody body;

        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();
        public CharacterBody GetBody() => body;

        // A copy of the body prefab at the position, on this master's team.
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            var bodyObject = new GameObject(bodyPrefab.name + "(Clone)");
            bodyObject.transform.position = position;
            body = bodyObject.AddComponent<CharacterBody>();
            body.baseNameToken = bodyPrefab.GetComponent<CharacterBody>().baseNameToken;
            body.master = this;
            var team = bodyObject.AddComponent<TeamComponent>();
            team.teamIndex = teamIndex;
            TeamComponent.Register(team);
            return body;
        }
    }

    public class PlayerCharacterMasterController : MonoBehaviour
    {
        public static readonly List<PlayerCharacterMasterController> instances = new List<PlayerCharacterMasterController>();
        public CharacterMaster master => GetComponent<CharacterMaster>();
    }

    public class TeamComponent : MonoBehaviour
    {
        private static readonly List<TeamComponent> members = new List<TeamComponent>();
        public TeamIndex teamIndex;
        public CharacterBody body => GetComponent<CharacterBody>();

        internal static void Register(TeamComponent member) => members.Add(member);

        // Destroyed members are left out.
        public static ReadOnlyCollection<TeamComponent> GetTeamMembers(TeamIndex teamIndex)
        {
            members.RemoveAll(m => m == null);
            return members.FindAll(m => m.teamIndex == teamIndex).AsReadOnly();
        }
    }

    public static class MasterCatalog
    {
        private static readonly List<CharacterMaster> masters = new List<CharacterMaster>();

        static MasterCatalog()
        {
            Add("Drone1Master", "Drone1Body", "DRONE_GUNNER_BODY_NAME");
            Add("Drone2Master", "Drone2Body", "DRONE_HEALING_BODY_NAME");
            Add("MissileDroneMaster", "MissileDroneBody", "DRONE_MISSILE_BODY_NAME");
            Add("FlameDroneMaster", "FlameDroneBody", "FLAMEDRONE_BODY_NAME");
            Add("EmergencyDroneMaster", "EmergencyDroneBody", "EMERGENCYDRONE_BODY_NAME");
            Add("EquipmentDroneMaster", "EquipmentDroneBody", "EQUIPMENTDRONE_BODY_NAME");
            Add("MegaDroneMaster", "MegaDroneBody", "MEGADRONE_BODY_NAME");
            Add("DroneBackupMaster", "BackupDroneBody", "DRONE_BACKUP_BODY_NAME");
            Add("ScrapDroneMaster", "ScrapDroneBody", "SCRAPDRONE_BODY_NAME", ExpansionCatalog.expansionDefs[0]);
            Add("Turret1Master", "Turret1Body", "TURRET1_BODY_NAME");
        }

        private static void Add(string masterName, string bodyName, string nameToken, ExpansionDef expansion = null)
        {
            var body = new GameObject(bodyName);
            body.AddComponent<CharacterBody>().baseNameToken = nameToken;
            if (expansion != null) body.AddComponent<ExpansionRequirementComponent>().requiredExpansion = expansion;
            var master = new GameObject(masterName).AddComponent<CharacterMaster>();
            master.bodyPrefab = body;
            masters.Add(master);
        }

        public static IEnumerable<CharacterMaster> allAiMasters => masters;

        public static GameObject FindMasterPrefab(string name)
        {
            foreach (var m in masters)
                if (m.gameObject.name == name) return m.gameObject;
            return null;
        }
    }

    public class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject summonerBodyObject;
        /// <summary>
        /// Never read here. The game's MasterSummon returns null when the team has reached its
        /// member limit, unless this is set.
        /// </summary>
        public bool ignoreTeamMemberLimit;

        // A copy of the master and its body at the position, on the summoner's team.
        public CharacterMaster Perform()
        {
            var prefab = masterPrefab == null ? null : masterPrefab.GetComponent<CharacterMaster>();
            var summoner = summonerBodyObject == null ? null : summonerBodyObject.GetComponent<CharacterBody>();
            if (prefab == null || summoner == null || summoner.master == null) return null;
            var master = new GameObject(masterPrefab.name + "(Clone)").AddComponent<CharacterMaster>();
            master.bodyPrefab = prefab.bodyPrefab;
            master.teamIndex = summoner.master.teamIndex;
            master.SpawnBody(position, rotation);
            return master;
        }
    }
}

namespace RoR2.UI
{
    // Prints "[dialog] header: text [OK]" and keeps the last dialog shown.
    public class SimpleDialogBox : MonoBehaviour
    {
        public struct TokenParamsPair
        {
            public string token;
            public object[] formatParams;
            public TokenParamsPair(string token, params object[] formatParams) { this.token = token; this.formatParams = formatParams; }
        }

        public static string lastShown { get; private set; }
        public TokenParamsPair headerToken;
        public TokenParamsPair descriptionToken;

        public static SimpleDialogBox Create(object owner = null) => new GameObject("SimpleDialogBox").AddComponent<SimpleDialogBox>();

        /// <summary>
        /// The button token is printed as given, and the format parameters of the header and
        /// description are ignored; the game translates the button and formats all three.
        /// </summary>
        public void AddCancelButton(string token, params object[] formatParams)
        {
            lastShown = Language.GetString(headerToken.token) + ": " + Language.GetString(descriptionToken.token);
            Console.WriteLine("[dialog] " + lastShown + " [" + token + "]");
        }
    }
}
