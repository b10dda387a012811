/*
 * Lets each player in a Netcode session swap their character for the look of an enemy character
 * found in the loaded game data, and keeps every client's choice in step. Update reads hotkeys to
 * change the local mode, then shares it through named messages. Clients always send to the server,
 * which applies, stores and relays to everyone what it gets from other clients. Two hashtables
 * hold each client's skin mode and boombox music flag, and twice a second UpdateAllPlayersVisuals
 * reads them to give each player's BrarerixGnomeVisualHandler a prefab and a scale. Combat hits
 * and Bibi actions run on the server only, while voice, attack animation, laser and punch
 * confirmation messages drive effects on other clients, and prefabs are found by reflection and by
 * name or component searches, then cached.
 */
#pragma warning disable CS0618
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using BepInEx;
using Unity.Netcode;
using Unity.Collections;

namespace BelveVex
{
    /// <summary>
    /// The plugin attribute gives BepInEx the GUID, display name and version to load this class
    /// under; the version matches the one logged in Awake.
    /// </summary>
    [BepInPlugin("com.yourname.belvevex", "Brarerix, Seal, Fairy, Seagull, Bibi, Redcap, Boar & Dog Mod", "28.0.0")]
    public class BrarerixPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake; static so other classes can reach the plugin's logger through LogInfo
        /// without holding a reference to the component.
        /// </summary>
        public static BrarerixPlugin Instance;

        /// <summary>
        /// Starts at 1, so the local player begins as Brarerix; only the key handlers in Update
        /// change it, and every change goes through ApplyLocalSkinChange.
        /// </summary>
        public static int localSkinMode = 1; // 0 = Normal, 1 = Brarerix gnome, 2 = Sealman, 3 = Fairy, 4 = Seagull, 5 = Bibi, 6 = Redcap, 7 = Boar, 8 = Dog

        // Separated Network Trackers
        public static readonly Hashtable playersSkinMode = new Hashtable();
        /// <summary>
        /// Both tables key on client ids stored as boxed ulong and hold boxed int modes or boxed
        /// bool flags, so lookups must pass a ulong for the boxed keys to compare equal. They are
        /// filled by received packets and by this client's own entry, and cleared when the session
        /// ends.
        /// </summary>
        public static readonly Hashtable playersMusicEnabled = new Hashtable();

        /// <summary>
        /// Local boombox music switch, toggled with N; GetPlayerMusicEnabled reads it for the local
        /// client instead of the table.
        /// </summary>
        public static bool localMusicEnabled = true;

        // Cached character prefabs
        private static GameObject cachedBrarerixPrefab = null;
        /// <summary>
        /// One cache per mode, filled by FindPrefabByKeywords through its ref parameter. Once set,
        /// a cache is returned without searching again, and nothing here ever resets it, not even
        /// the end of a session.
        /// </summary>
        private static GameObject cachedSealPrefab = null;
        private static GameObject cachedFairyPrefab = null;
        private static GameObject cachedSeagullPrefab = null;
        private static GameObject cachedBibiPrefab = null;
        private static GameObject cachedRedcapPrefab = null;
        private static GameObject cachedBoarPrefab = null;
        private static GameObject cachedDogPrefab = null;
        /// <summary>
        /// Makes the full list of AiDirector prefabs print at most once per game run, the first
        /// time a search collects a non-empty list.
        /// </summary>
        private static bool loggedAllAiPrefabs = false;

        /// <summary>
        /// True while the named message handlers are registered for the current session; Update
        /// sets it back to false when the network stops, so they are registered again on the next
        /// connection.
        /// </summary>
        private bool handlersRegistered = false;
        /// <summary>
        /// Time.time deadlines for the 0.5-second visual scan and the 3-second state broadcast;
        /// both start at 0, so both jobs run on the first connected frame.
        /// </summary>
        private float nextScanTime = 0f;
        private float nextSyncTime = 0f;

        // Secret skins (modes 2-8) are hidden by default. Holding K, J and H while pressing G toggles them;
        // once unlocked, F7..F1 toggle each secret skin. F8 always toggles between Normal and Brarerix.
        public static bool secretSkinsUnlocked = false;

        /// <summary>
        /// Runs once when BepInEx creates the plugin object. It only publishes the instance and
        /// logs, because networking is set up later from Update once a session is listening.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Logger.LogInfo("Skin Mod v28.0.0 loaded!");
        }

        /// <summary>
        /// Exposes the plugin's protected BepInEx logger to other classes through Instance.
        /// </summary>
        public void LogInfo(string msg)
        {
            Logger.LogInfo(msg);
        }

        // Safe static getters for clean matching from your other visual patches
        public static int GetPlayerSkinMode(ulong clientId)
        {
            // The local client is answered from localSkinMode rather than the table, so a key
            // press counts at once. Other clients count as 0 (Normal) until a sync packet has
            // arrived for them.
            if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            {
                return localSkinMode;
            }
            if (playersSkinMode.ContainsKey(clientId))
            {
                return (int)playersSkinMode[clientId];
            }
            return 0;
        }

        /// <summary>
        /// Uses the same lookup order as GetPlayerSkinMode, but an unknown client defaults to true,
        /// so music plays for players whose state has not arrived yet.
        /// </summary>
        public static bool GetPlayerMusicEnabled(ulong clientId)
        {
            if (NetworkManager.Singleton != null && clientId == NetworkManager.Singleton.LocalClientId)
            {
                return localMusicEnabled;
            }
            if (playersMusicEnabled.ContainsKey(clientId))
            {
                return (bool)playersMusicEnabled[clientId];
            }
            return true;
        }

        /// <summary>
        /// Per-frame driver for session start and end, hotkeys and the two timed jobs; everything
        /// past the first check runs only while the NetworkManager is listening.
        /// </summary>
        private void Update()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening)
            {
                // When the session has stopped, every stored remote state is forgotten once, so
                // ids from the last session do not carry over. localSkinMode and localMusicEnabled
                // keep their values for the next session.
                if (handlersRegistered)
                {
                    handlersRegistered = false;
                    playersSkinMode.Clear();
                    playersMusicEnabled.Clear();
                }
                return;
            }

            // Registration is retried every frame until RegisterNetworkHandlers succeeds, which
            // needs CustomMessagingManager to exist.
            if (!handlersRegistered)
            {
                RegisterNetworkHandlers();
            }

            // Secret skin toggle: hold K, J and H, then press G.
            if (Input.GetKey(KeyCode.K) && Input.GetKey(KeyCode.J) && Input.GetKey(KeyCode.H) && Input.GetKeyDown(KeyCode.G))
            {
                // G is read with GetKeyDown, so holding all four keys toggles once per G press
                // rather than every frame. Hiding the skins again does not change localSkinMode,
                // so a secret skin that is already chosen stays on.
                secretSkinsUnlocked = !secretSkinsUnlocked;
                Logger.LogInfo("Secret Characters (F7-F1): " + (secretSkinsUnlocked ? "UNLOCKED" : "HIDDEN"));
            }

            // Dynamic runtime keybinds
            if (Input.GetKeyDown(KeyCode.F8))
            {
                // F8 works whether or not the skins are unlocked. From Brarerix it goes to Normal;
                // from any other mode, secret ones included, it goes to Brarerix.
                localSkinMode = (localSkinMode == 1) ? 0 : 1;
                ApplyLocalSkinChange();
            }

            // The F-key checks run in sequence, and each press calls ApplyLocalSkinChange. If two
            // keys go down in the same frame, the later check in this order decides the final
            // mode.
            if (secretSkinsUnlocked)
            {
                // F7: Sealman (2), F6: Fairy (3), F5: Seagull (4), F4: Bibi (5), F3: Redcap (6), F2: Boar (7), F1: Dog (8).
                // Pressing the same key again returns to Normal (0).
                if (Input.GetKeyDown(KeyCode.F7))
                {
                    localSkinMode = (localSkinMode == 2) ? 0 : 2;
                    ApplyLocalSkinChange();
                }

                if (Input.GetKeyDown(KeyCode.F6))
                {
                    localSkinMode = (localSkinMode == 3) ? 0 : 3;
                    ApplyLocalSkinChange();
                }
                if (Input.GetKeyDown(KeyCode.F5))
                {
                    localSkinMode = (localSkinMode == 4) ? 0 : 4;
                    ApplyLocalSkinChange();
                }
                if (Input.GetKeyDown(KeyCode.F4))
                {
                    localSkinMode = (localSkinMode == 5) ? 0 : 5;
                    ApplyLocalSkinChange();
                }
                if (Input.GetKeyDown(KeyCode.F3))
                {
                    localSkinMode = (localSkinMode == 6) ? 0 : 6;
                    ApplyLocalSkinChange();
                }
                if (Input.GetKeyDown(KeyCode.F2))
                {
                    localSkinMode = (localSkinMode == 7) ? 0 : 7;
                    ApplyLocalSkinChange();
                }
                if (Input.GetKeyDown(KeyCode.F1))
                {
                    localSkinMode = (localSkinMode == 8) ? 0 : 8;
                    ApplyLocalSkinChange();
                }
            }

            if (Input.GetKeyDown(KeyCode.N))
            {
                // The new flag is stored under this client's id before sending, so the table
                // matches localMusicEnabled. Every boombox is then refreshed locally without
                // waiting for a relay.
                localMusicEnabled = !localMusicEnabled;
                ulong myId = NetworkManager.Singleton.LocalClientId;
                playersMusicEnabled[myId] = localMusicEnabled;
                SendMusicStatePacket(myId, localMusicEnabled);
                UpdateAllPlayersMusic();
            }

            // Sync out current state every 3 seconds automatically
            if (Time.time >= nextSyncTime)
            {
                // The full skin and music state goes out again every 3 seconds, so a peer that
                // joined after the last change catches up within one period even if it sent no
                // request.
                nextSyncTime = Time.time + 3.0f;
                BroadcastMySkinState();
            }

            // Scan visual handlers
            if (Time.time >= nextScanTime)
            {
                // Reapplies every mode every 0.5 seconds. This also covers players that spawned
                // after their last packet and retries prefab searches that found nothing before.
                nextScanTime = Time.time + 0.5f;
                UpdateAllPlayersVisuals();
            }
        }

        /// <summary>
        /// Stores the new local mode under this client's id, announces it, and redraws at once
        /// instead of waiting for the next timed sync or scan.
        /// </summary>
        private void ApplyLocalSkinChange()
        {
            ulong myId = NetworkManager.Singleton.LocalClientId;
            playersSkinMode[myId] = localSkinMode;
            BroadcastMySkinState();
            UpdateAllPlayersVisuals();
            Logger.LogInfo("Skin Mode changed to: " + localSkinMode.ToString());
        }

        private void RegisterNetworkHandlers()
        {
            // Returning here leaves handlersRegistered false, so Update calls this method again on
            // the next frame.
            if (NetworkManager.Singleton == null || NetworkManager.Singleton.CustomMessagingManager == null) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;

            // Each message name must match the string used by the matching Send method on every
            // peer.
            manager.RegisterNamedMessageHandler("BrarerixSkinModeSync", OnSkinSyncReceived);
            manager.RegisterNamedMessageHandler("BrarerixMusicState", OnMusicStateReceived);
            manager.RegisterNamedMessageHandler("BrarerixSkinRequest", OnSkinRequestReceived);
            manager.RegisterNamedMessageHandler("BrarerixAttackAnim", OnAttackAnimReceived);

            // Combat, voice, laser and Bibi action channels
            manager.RegisterNamedMessageHandler("BrarerixAttackHit", OnAttackHitReceived);
            manager.RegisterNamedMessageHandler("BrarerixPunchConfirm", OnPunchConfirmReceived);
            manager.RegisterNamedMessageHandler("BrarerixVoicePlay", OnVoicePlayReceived);
            manager.RegisterNamedMessageHandler("FairyLaserState", OnFairyLaserStateReceived);
            manager.RegisterNamedMessageHandler("BibiActionCmd", OnBibiActionCmdReceived);

            // The flag is set only after all nine handlers have been added.
            handlersRegistered = true;

            // Register local user inside tracker immediately
            ulong localId = NetworkManager.Singleton.LocalClientId;
            // Seeding the local entries puts this client in the tables before any packet arrives.
            // Broadcasting and then requesting makes peers send their current states back through
            // OnSkinRequestReceived.
            playersSkinMode[localId] = localSkinMode;
            playersMusicEnabled[localId] = localMusicEnabled;

            BroadcastMySkinState();
            RequestAllSkins();
        }

        /// <summary>
        /// Sends both parts of the local state together; the 3-second timer, skin changes and skin
        /// requests all use it.
        /// </summary>
        private void BroadcastMySkinState()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            ulong myId = NetworkManager.Singleton.LocalClientId;
            SendSkinStatePacket(myId, localSkinMode);
            SendMusicStatePacket(myId, localMusicEnabled);
        }

        private void SendSkinStatePacket(ulong clientId, int mode)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            // The packet is the 8-byte client id followed by the 4-byte mode, 12 bytes in a
            // 16-byte buffer, which OnSkinSyncReceived reads back in the same order.
            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(clientId);
                writer.WriteValueSafe(mode);

                // The server sends to every client directly, while a client can only reach the
                // server, which relays the packet in OnSkinSyncReceived.
                if (NetworkManager.Singleton.IsServer)
                {
                    manager.SendNamedMessageToAll("BrarerixSkinModeSync", writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    manager.SendNamedMessage("BrarerixSkinModeSync", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        /// <summary>
        /// Uses the same routing as SendSkinStatePacket; the payload is the 8-byte id plus a 1-byte
        /// bool, 9 bytes in all.
        /// </summary>
        private void SendMusicStatePacket(ulong clientId, bool enabled)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(clientId);
                writer.WriteValueSafe(enabled);

                if (NetworkManager.Singleton.IsServer)
                {
                    manager.SendNamedMessageToAll("BrarerixMusicState", writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    manager.SendNamedMessage("BrarerixMusicState", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnMusicStateReceived(ulong senderClientId, FastBufferReader reader)
        {
            // TryBeginRead(9) drops a packet shorter than the id plus the bool before any field is
            // read.
            if (!reader.TryBeginRead(9)) return;
            reader.ReadValueSafe(out ulong targetClientId);
            reader.ReadValueSafe(out bool enabled);

            // The id inside the payload, not the sender, names whose state this is, so packets
            // relayed by the server update the right player.
            playersMusicEnabled[targetClientId] = enabled;

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                // Only the server relays, and only packets from other clients; a packet whose
                // sender is the host itself is not sent out again.
                if (senderClientId != NetworkManager.Singleton.LocalClientId)
                {
                    SendMusicStatePacket(targetClientId, enabled);
                }
            }

            UpdateAllPlayersMusic();
        }

        /// <summary>
        /// Pushes each player's music flag to their visual handler; players without a handler are
        /// skipped.
        /// </summary>
        private void UpdateAllPlayersMusic()
        {
            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (players == null) return;

            foreach (PlayerNetworking player in players)
            {
                if (player == null) continue;
                BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                if (handler != null)
                {
                    handler.SetBoomboxMusicState(GetPlayerMusicEnabled(player.OwnerClientId));
                }
            }
        }

        /// <summary>
        /// The payload carries only this client's id; OnSkinRequestReceived ignores it and answers
        /// by broadcasting the receiver's own state.
        /// </summary>
        private void RequestAllSkins()
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                ulong myId = NetworkManager.Singleton.LocalClientId;
                writer.WriteValueSafe(myId);

                if (NetworkManager.Singleton.IsServer)
                {
                    // From the server the request reaches every client. From a client it reaches
                    // only the server, which answers with the host's own state and does not
                    // forward the request.
                    manager.SendNamedMessageToAll("BrarerixSkinRequest", writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    manager.SendNamedMessage("BrarerixSkinRequest", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnSkinSyncReceived(ulong senderClientId, FastBufferReader reader)
        {
            // The 12 bytes are the 8-byte id plus the 4-byte int mode written by
            // SendSkinStatePacket.
            if (!reader.TryBeginRead(12)) return;
            reader.ReadValueSafe(out ulong targetClientId);
            reader.ReadValueSafe(out int mode);

            // Register the target client's mode
            playersSkinMode[targetClientId] = mode;

            // Host relay rebroadcast loop logic
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                if (senderClientId != NetworkManager.Singleton.LocalClientId)
                {
                    // The relay reuses SendSkinStatePacket, which on the server broadcasts to all
                    // clients, the one the packet came from included.
                    SendSkinStatePacket(targetClientId, mode);
                }
            }

            // Redraws every player right away instead of waiting up to 0.5 seconds for the next
            // scan.
            UpdateAllPlayersVisuals();
        }

        private void OnSkinRequestReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Any request, whatever its payload, makes this peer broadcast its own skin and music
            // state.
            BroadcastMySkinState();
        }

        // Voice phrase relay
        public static void SendVoiceNetwork(ulong speakerClientId, int voiceIdx)
        {
            // The payload is the speaker id plus a 4-byte phrase index, and other clients pass
            // that index unchanged to PlayVoicePhrase.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(speakerClientId);
                writer.WriteValueSafe(voiceIdx);

                if (NetworkManager.Singleton.IsServer)
                {
                    manager.SendNamedMessageToAll("BrarerixVoicePlay", writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    manager.SendNamedMessage("BrarerixVoicePlay", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnVoicePlayReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (!reader.TryBeginRead(12)) return;
            reader.ReadValueSafe(out ulong speakerClientId);
            reader.ReadValueSafe(out int voiceIdx);

            // Host rebroadcasts client messages to everyone
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                if (senderClientId != NetworkManager.Singleton.LocalClientId)
                {
                    SendVoiceNetwork(speakerClientId, voiceIdx);
                }
            }

            // Finds the speaker's player object. On the speaker's own client the method returns
            // without playing anything; on other clients the phrase plays on that player's handler
            // and the search stops.
            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (PlayerNetworking player in players)
            {
                if (player != null && player.OwnerClientId == speakerClientId)
                {
                    if (NetworkManager.Singleton != null && speakerClientId == NetworkManager.Singleton.LocalClientId)
                    {
                        return;
                    }

                    BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                    if (handler != null)
                    {
                        handler.PlayVoicePhrase(voiceIdx);
                    }
                    break;
                }
            }
        }

        public static void SendAttackAnimNetwork(ulong attackerClientId, string triggerName)
        {
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            // A null trigger is sent as an empty string, and the fixed 128-byte buffer has to hold
            // the 8-byte id plus the serialized string.
            using (FastBufferWriter writer = new FastBufferWriter(128, Allocator.Temp))
            {
                writer.WriteValueSafe(attackerClientId);
                writer.WriteValueSafe(triggerName ?? "");

                if (NetworkManager.Singleton.IsServer)
                {
                    manager.SendNamedMessageToAll("BrarerixAttackAnim", writer, NetworkDelivery.ReliableSequenced);
                }
                else
                {
                    manager.SendNamedMessage("BrarerixAttackAnim", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnAttackAnimReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Only the 8-byte id is checked here; the string read that follows does its own bounds
            // check.
            if (!reader.TryBeginRead(8)) return;
            reader.ReadValueSafe(out ulong attackerClientId);
            reader.ReadValueSafe(out string triggerName);

            // Host rebroadcasts client messages to everyone
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                if (senderClientId != NetworkManager.Singleton.LocalClientId)
                {
                    SendAttackAnimNetwork(attackerClientId, triggerName);
                }
            }

            // As with voice, the attacker's own client plays nothing; other clients pass the
            // trigger name to PlayRemoteAttackTrigger on the attacker's handler.
            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (PlayerNetworking player in players)
            {
                if (player != null && player.OwnerClientId == attackerClientId)
                {
                    if (NetworkManager.Singleton != null && attackerClientId == NetworkManager.Singleton.LocalClientId)
                    {
                        return;
                    }

                    BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                    if (handler != null)
                    {
                        handler.PlayRemoteAttackTrigger(triggerName);
                    }
                    break;
                }
            }
        }

        // Server-authoritative Bibi action router
        public static void SendBibiActionNetwork(ulong bibiClientId, int cmdType, Vector3 origin, Vector3 direction)
        {
            // Bibi actions run only on the server. The host runs ExecuteServerBibiAction at once,
            // and a client sends the command to the server alone, never to other clients.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            if (NetworkManager.Singleton.IsServer)
            {
                BrarerixGnomeVisualHandler.ExecuteServerBibiAction(bibiClientId, cmdType, origin, direction);
            }
            else
            {
                CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
                if (manager == null) return;

                // The 40-byte buffer holds the 36-byte payload: id 8, command 4 and two 12-byte
                // Vector3s, read back in the same order by OnBibiActionCmdReceived.
                using (FastBufferWriter writer = new FastBufferWriter(40, Allocator.Temp))
                {
                    writer.WriteValueSafe(bibiClientId);
                    writer.WriteValueSafe(cmdType);
                    writer.WriteValueSafe(origin);
                    writer.WriteValueSafe(direction);

                    manager.SendNamedMessage("BibiActionCmd", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnBibiActionCmdReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Non-servers ignore this message, so commands are executed only on the server and
            // never relayed.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (!reader.TryBeginRead(36)) return;

            reader.ReadValueSafe(out ulong bibiClientId);
            reader.ReadValueSafe(out int cmdType);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out Vector3 direction);

            BrarerixGnomeVisualHandler.ExecuteServerBibiAction(bibiClientId, cmdType, origin, direction);
        }

        // Fairy laser state distribution
        public static void SendFairyLaserStateNetwork(ulong shooterClientId, bool active, Vector3 originPos, Vector3 targetPos)
        {
            // Sent with Unreliable delivery, so packets can be lost or arrive out of order; each
            // one carries the whole beam state rather than a change. The payload is id 8, active
            // flag 1 and two Vector3s, 33 bytes.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(40, Allocator.Temp))
            {
                writer.WriteValueSafe(shooterClientId);
                writer.WriteValueSafe(active);
                writer.WriteValueSafe(originPos);
                writer.WriteValueSafe(targetPos);

                if (NetworkManager.Singleton.IsServer)
                {
                    manager.SendNamedMessageToAll("FairyLaserState", writer, NetworkDelivery.Unreliable);
                }
                else
                {
                    manager.SendNamedMessage("FairyLaserState", NetworkManager.ServerClientId, writer, NetworkDelivery.Unreliable);
                }
            }
        }

        private void OnFairyLaserStateReceived(ulong senderClientId, FastBufferReader reader)
        {
            // TryBeginRead(33) matches the exact size of the payload written by
            // SendFairyLaserStateNetwork.
            if (!reader.TryBeginRead(33)) return;
            reader.ReadValueSafe(out ulong shooterClientId);
            reader.ReadValueSafe(out bool active);
            reader.ReadValueSafe(out Vector3 originPos);
            reader.ReadValueSafe(out Vector3 targetPos);

            // Host rebroadcasts client messages to everyone
            if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer)
            {
                if (senderClientId != NetworkManager.Singleton.LocalClientId)
                {
                    SendFairyLaserStateNetwork(shooterClientId, active, originPos, targetPos);
                }
            }

            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (PlayerNetworking player in players)
            {
                if (player != null && player.OwnerClientId == shooterClientId)
                {
                    BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                    if (handler != null)
                    {
                        // The shooter's own client does not redraw its beam from the packet; other
                        // clients draw it toward targetPos.
                        if (!player.IsLocalPlayer)
                        {
                            handler.SetRemoteLaserState(active, targetPos);
                        }
                    }

                    // Beam damage runs only on the server and only while active is true, once for
                    // every packet this handler processes for the shooter.
                    if (NetworkManager.Singleton != null && NetworkManager.Singleton.IsServer && active)
                    {
                        BrarerixGnomeVisualHandler.ExecuteServerFairyLaserBeam(shooterClientId, originPos, targetPos);
                    }
                    break;
                }
            }
        }

        // Host-authoritative hit pipeline
        public static void SendAttackHitNetwork(ulong attackerClientId, Vector3 origin, Vector3 direction, float damage, float knockback, bool applyStun)
        {
            // Hits are decided on the server: the host runs ExecuteServerHit directly, and a
            // client sends the hit to the server only.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening) return;

            if (NetworkManager.Singleton.IsServer)
            {
                BrarerixGnomeVisualHandler.ExecuteServerHit(attackerClientId, origin, direction, damage, knockback, applyStun);
            }
            else
            {
                CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
                if (manager == null) return;

                // The payload is id 8, two Vector3s 24, damage and knockback 4 each and the stun
                // flag 1, which makes 41 bytes in a 48-byte buffer.
                using (FastBufferWriter writer = new FastBufferWriter(48, Allocator.Temp))
                {
                    writer.WriteValueSafe(attackerClientId);
                    writer.WriteValueSafe(origin);
                    writer.WriteValueSafe(direction);
                    writer.WriteValueSafe(damage);
                    writer.WriteValueSafe(knockback);
                    writer.WriteValueSafe(applyStun);

                    manager.SendNamedMessage("BrarerixAttackHit", NetworkManager.ServerClientId, writer, NetworkDelivery.ReliableSequenced);
                }
            }
        }

        private void OnAttackHitReceived(ulong senderClientId, FastBufferReader reader)
        {
            // Non-servers ignore the packet, and TryBeginRead(41) drops a short one before any
            // read.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsServer) return;
            if (!reader.TryBeginRead(41)) return;

            reader.ReadValueSafe(out ulong attackerClientId);
            reader.ReadValueSafe(out Vector3 origin);
            reader.ReadValueSafe(out Vector3 direction);
            reader.ReadValueSafe(out float damage);
            reader.ReadValueSafe(out float knockback);
            reader.ReadValueSafe(out bool applyStun);

            BrarerixGnomeVisualHandler.ExecuteServerHit(attackerClientId, origin, direction, damage, knockback, applyStun);
        }

        public static void BroadcastPunchConfirm(ulong attackerClientId)
        {
            // Server only; it sends just the attacker id to every client.
            if (NetworkManager.Singleton == null || !NetworkManager.Singleton.IsListening || !NetworkManager.Singleton.IsServer) return;
            CustomMessagingManager manager = NetworkManager.Singleton.CustomMessagingManager;
            if (manager == null) return;

            using (FastBufferWriter writer = new FastBufferWriter(16, Allocator.Temp))
            {
                writer.WriteValueSafe(attackerClientId);
                manager.SendNamedMessageToAll("BrarerixPunchConfirm", writer, NetworkDelivery.ReliableSequenced);
            }
        }

        private void OnPunchConfirmReceived(ulong senderClientId, FastBufferReader reader)
        {
            if (!reader.TryBeginRead(8)) return;
            reader.ReadValueSafe(out ulong targetAttackerClientId);

            // Every client, the attacker's own included, plays the impact sound on the attacker's
            // handler; unlike the voice and attack animation handlers, there is no local-player
            // skip here.
            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            foreach (PlayerNetworking player in players)
            {
                if (player != null && player.OwnerClientId == targetAttackerClientId)
                {
                    BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                    if (handler != null)
                    {
                        handler.PlayConfirmedPunchImpactSound();
                    }
                    break;
                }
            }
        }

        // Match text against prefab/component names while skipping weapons, items, cannons etc.
        private static bool MatchesKeywords(string text, string[] keywords, string[] excludeKeywords)
        {
            // Exclusions win over matches: with keywords {"redcap"} and exclusions {"cannon"}, the
            // name "RedcapCannon" returns false even though it contains redcap. Both tests are
            // case-insensitive substring checks. A null keyword list never matches, so
            // ExtractPrefabFromEntry can pass the exclusions as keywords with null exclusions to
            // test a name against exclusions only.
            if (string.IsNullOrEmpty(text)) return false;
            if (excludeKeywords != null)
            {
                for (int i = 0; i < excludeKeywords.Length; i++)
                {
                    if (text.IndexOf(excludeKeywords[i], StringComparison.OrdinalIgnoreCase) >= 0) return false;
                }
            }
            if (keywords == null) return false;
            for (int i = 0; i < keywords.Length; i++)
            {
                if (text.IndexOf(keywords[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        // A valid enemy character prefab has a character Animator + a SkinnedMeshRenderer head/body,
        // and is neither a player nor a stealable object.
        private static bool IsValidCharacterPrefab(GameObject go)
        {
            // Children are searched including inactive ones, and a PlayerNetworking or
            // StealableObject anywhere on the object or its children rules it out.
            if (go == null) return false;
            if (go.GetComponentInChildren(typeof(Animator), true) == null) return false;
            if (go.GetComponentInChildren(typeof(SkinnedMeshRenderer), true) == null) return false;
            if (go.GetComponent(typeof(PlayerNetworking)) != null || go.GetComponentInChildren(typeof(PlayerNetworking), true) != null) return false;
            if (go.GetComponent(typeof(StealableObject)) != null || go.GetComponentInChildren(typeof(StealableObject), true) != null) return false;
            return true;
        }

        // Match by a component's class name (e.g. "Fairy", "Seagull") on the prefab's hierarchy.
        private static bool HasComponentNamed(GameObject go, string componentTypeName)
        {
            // Compares only the simple class name, case-insensitively and without a namespace, so
            // any component class with that name on the object or an inactive child counts.
            if (go == null || string.IsNullOrEmpty(componentTypeName)) return false;
            Component[] comps = go.GetComponentsInChildren(typeof(Component), true) as Component[];
            if (comps == null) return false;
            for (int i = 0; i < comps.Length; i++)
            {
                if (comps[i] != null && comps[i].GetType().Name.Equals(componentTypeName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the cached prefab when one is set. Otherwise it tries sources in a fixed order:
        /// by component name in the network prefab list and then in all loaded GameObjects (only
        /// when requiredComponentName is given), then by name keywords in AiDirector entries,
        /// ScriptableObjects, the network prefab list and all GameObjects. Each candidate must also
        /// pass IsValidCharacterPrefab, and the first hit is cached. A miss is not cached, so the
        /// whole search runs again on the next scan.
        /// </summary>
        private GameObject FindPrefabByKeywords(string[] keywords, string[] excludeKeywords, ref GameObject cacheField, string logTag, string requiredComponentName = null)
        {
            if (cacheField != null) return cacheField;

            // Public and private instance fields are read because the AiDirector and entry types
            // are only inspected at run time through reflection.
            BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            string allPrefabsList = ""; // Every prefab seen in the AiDirector

            // PRIMARY: if a component name is available, search every loaded prefab for that component type.
            // This is what finds exactly "Fairy" and "Seagull" regardless of how the prefab is named.
            if (!string.IsNullOrEmpty(requiredComponentName))
            {
                if (NetworkManager.Singleton != null && NetworkManager.Singleton.NetworkConfig != null && NetworkManager.Singleton.NetworkConfig.Prefabs != null)
                {
                    System.Collections.Generic.List<NetworkPrefab> npList = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs;
                    for (int i = 0; i < npList.Count; i++)
                    {
                        NetworkPrefab np = npList[i];
                        if (np != null && np.Prefab != null && HasComponentNamed(np.Prefab, requiredComponentName) && IsValidCharacterPrefab(np.Prefab))
                        {
                            cacheField = np.Prefab;
                            Logger.LogInfo("[" + logTag + "] Found prefab by component '" + requiredComponentName + "': " + (cacheField != null ? cacheField.name : "null"));
                            return cacheField;
                        }
                    }
                }
                // Resources.FindObjectsOfTypeAll also returns loaded assets and inactive objects,
                // not only active scene objects, so prefabs that were never spawned can still
                // match.
                GameObject[] goArr = Resources.FindObjectsOfTypeAll(typeof(GameObject)) as GameObject[];
                if (goArr != null)
                {
                    for (int i = 0; i < goArr.Length; i++)
                    {
                        GameObject go = goArr[i];
                        if (go != null && HasComponentNamed(go, requiredComponentName) && IsValidCharacterPrefab(go))
                        {
                            cacheField = go;
                            Logger.LogInfo("[" + logTag + "] Found prefab by component '" + requiredComponentName + "': " + (cacheField != null ? cacheField.name : "null"));
                            return cacheField;
                        }
                    }
                }
            }
            MonoBehaviour[] mbArr = Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)) as MonoBehaviour[];
            if (mbArr != null)
            {
                for (int i = 0; i < mbArr.Length; i++)
                {
                    MonoBehaviour mb = mbArr[i];
                    // AiDirector is matched by its type name string. Each of its fields whose
                    // value is enumerable, strings excepted, is walked as a list of entries.
                    if (mb == null || mb.GetType().Name != "AiDirector") continue;

                    FieldInfo[] fields = mb.GetType().GetFields(flags);
                    for (int f = 0; f < fields.Length; f++)
                    {
                        object val = fields[f].GetValue(mb);
                        if (val is System.Collections.IEnumerable iter && !(val is string))
                        {
                            foreach (object entry in iter)
                            {
                                if (entry == null) continue;
                                // Record ALL prefabs in the AiDirector (with no exclusions applied) for discovery logging
                                GameObject anyPrefab = ExtractAnyPrefabFromEntry(entry, flags);
                                // The log list gets every entry's prefab with no filtering, but
                                // stops growing once it has been logged.
                                if (anyPrefab != null && !loggedAllAiPrefabs)
                                {
                                    allPrefabsList += anyPrefab.name + " | ";
                                }

                                GameObject pref = ExtractPrefabFromEntry(entry, flags, keywords, excludeKeywords);
                                // The first entry whose keyword-matched prefab is also a valid
                                // character ends the search and is cached.
                                if (pref != null && IsValidCharacterPrefab(pref))
                                {
                                    cacheField = pref;
                                    return cacheField;
                                }
                            }
                        }
                    }
                }
            }
            // The list is logged only when at least one AiDirector entry yielded a prefab, so a
            // search run before AiDirector exists can still log it later.
            if (!loggedAllAiPrefabs && !string.IsNullOrEmpty(allPrefabsList))
            {
                loggedAllAiPrefabs = true;
                Logger.LogInfo("[SkinMod] All AiDirector prefabs: " + allPrefabsList);
            }

            ScriptableObject[] soArr = Resources.FindObjectsOfTypeAll(typeof(ScriptableObject)) as ScriptableObject[];
            if (soArr != null)
            {
                for (int i = 0; i < soArr.Length; i++)
                {
                    ScriptableObject so = soArr[i];
                    if (so == null) continue;

                    // ScriptableObjects are matched by their own asset name, and only then is
                    // their prefab field read.
                    if (MatchesKeywords(so.name, keywords, excludeKeywords))
                    {
                        GameObject pref = ExtractPrefabField(so, flags);
                        if (pref != null && IsValidCharacterPrefab(pref))
                        {
                            cacheField = pref;
                            return cacheField;
                        }
                    }
                }
            }

            if (NetworkManager.Singleton != null && NetworkManager.Singleton.NetworkConfig != null && NetworkManager.Singleton.NetworkConfig.Prefabs != null)
            {
                System.Collections.Generic.List<NetworkPrefab> npList = NetworkManager.Singleton.NetworkConfig.Prefabs.Prefabs;
                for (int i = 0; i < npList.Count; i++)
                {
                    NetworkPrefab np = npList[i];
                    // The name-based pass over network prefabs uses the same exclusions as the
                    // other keyword passes.
                    if (np != null && np.Prefab != null && MatchesKeywords(np.Prefab.name, keywords, excludeKeywords) && IsValidCharacterPrefab(np.Prefab))
                    {
                        cacheField = np.Prefab;
                        return cacheField;
                    }
                }
            }

            GameObject[] allGo = Resources.FindObjectsOfTypeAll(typeof(GameObject)) as GameObject[];
            if (allGo != null)
            {
                for (int i = 0; i < allGo.Length; i++)
                {
                    GameObject go = allGo[i];
                    if (go == null) continue;
                    // The last fallback: any loaded GameObject whose own name matches and that
                    // passes the character check.
                    if (MatchesKeywords(go.name, keywords, excludeKeywords) && IsValidCharacterPrefab(go))
                    {
                        cacheField = go;
                        return cacheField;
                    }
                }
            }
            return null;
        }

        // Discovery helper: pulls ANY prefab out of an AiDirector entry (no keyword/exclusion filtering).
        private GameObject ExtractAnyPrefabFromEntry(object entry, BindingFlags flags)
        {
            // Returns the first field, in the order GetFields gives them, that holds a GameObject
            // directly or yields one through ExtractPrefabField.
            FieldInfo[] fields = entry.GetType().GetFields(flags);
            for (int f = 0; f < fields.Length; f++)
            {
                object val = fields[f].GetValue(entry);
                GameObject go = val as GameObject;
                if (go != null) return go;
                GameObject pref = ExtractPrefabField(val, flags);
                if (pref != null) return pref;
            }
            return null;
        }

        private GameObject ExtractPrefabFromEntry(object entry, BindingFlags flags, string[] keywords, string[] excludeKeywords)
        {
            Type t = entry.GetType();
            // Example: an entry with a string field "Redcap" and a GameObject field "RedcapModel",
            // searched with keyword "redcap". The first pass finds the string, so entityMatches is
            // true, and the second pass returns RedcapModel unless its name holds an exclusion
            // keyword.
            bool entityMatches = false;

            FieldInfo[] fields = t.GetFields(flags);
            for (int f = 0; f < fields.Length; f++)
            {
                if (fields[f].FieldType == typeof(string))
                {
                    string text = fields[f].GetValue(entry) as string;
                    if (MatchesKeywords(text, keywords, excludeKeywords))
                    {
                        entityMatches = true;
                        break;
                    }
                }
            }

            // entityMatches is never cleared, so once one object field's name matches, that field
            // and every later field may be returned as the prefab.
            for (int f = 0; f < fields.Length; f++)
            {
                object val = fields[f].GetValue(entry);
                if (val == null) continue;

                UnityEngine.Object obj = val as UnityEngine.Object;
                if (obj != null && MatchesKeywords(obj.name, keywords, excludeKeywords))
                {
                    entityMatches = true;
                }

                if (entityMatches)
                {
                    GameObject direct = val as GameObject;
                    // The found object is rejected if its own name contains an exclusion; with
                    // null exclusions this check always passes.
                    if (direct != null && !MatchesKeywords(direct.name, excludeKeywords, null)) return direct;

                    GameObject pref = ExtractPrefabField(val, flags);
                    if (pref != null && !MatchesKeywords(pref.name, excludeKeywords, null)) return pref;
                }
            }
            return null;
        }

        private GameObject ExtractPrefabField(object entityDataObj, BindingFlags flags)
        {
            if (entityDataObj == null) return null;
            Type t = entityDataObj.GetType();

            // A field named prefab or Prefab is tried first, accepting a GameObject or the
            // GameObject of a Component.
            FieldInfo prefabField = t.GetField("prefab", flags) ?? t.GetField("Prefab", flags);
            if (prefabField != null)
            {
                object pVal = prefabField.GetValue(entityDataObj);
                GameObject go = pVal as GameObject;
                if (go != null) return go;
                Component c = pVal as Component;
                if (c != null) return c.gameObject;
            }

            // Otherwise the first field holding a GameObject is returned, or the first Component
            // whose hierarchy contains an Animator.
            FieldInfo[] fields = t.GetFields(flags);
            for (int i = 0; i < fields.Length; i++)
            {
                object fieldVal = fields[i].GetValue(entityDataObj);
                GameObject go = fieldVal as GameObject;
                if (go != null) return go;

                Component comp = fieldVal as Component;
                if (comp != null)
                {
                    Animator anim = comp.GetComponentInChildren(typeof(Animator), true) as Animator;
                    if (anim != null) return comp.gameObject;
                }
            }
            return null;
        }

        private void UpdateAllPlayersVisuals()
        {
            // With no players present nothing is done; prefab searches happen only for players
            // whose mode needs one.
            PlayerNetworking[] players = UnityEngine.Object.FindObjectsByType<PlayerNetworking>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            if (players == null || players.Length == 0) return;

            foreach (PlayerNetworking player in players)
            {
                if (player == null) continue;
                ulong id = player.OwnerClientId;

                // The local player always uses localSkinMode and writes it back into the table; an
                // unknown remote id counts as Normal.
                int mode = player.IsLocalPlayer ? localSkinMode : (playersSkinMode.ContainsKey(id) ? (int)playersSkinMode[id] : 0);

                if (player.IsLocalPlayer)
                {
                    playersSkinMode[id] = localSkinMode;
                }

                BrarerixGnomeVisualHandler handler = player.GetComponent<BrarerixGnomeVisualHandler>();
                GameObject targetPrefab = null;
                float scale = 1.0f;

                // Each mode has its own keywords, optional exclusions, cache and scale; fairy,
                // seagull and dog also search by component name first.
                if (mode == 1)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "brarerix" }, null, ref cachedBrarerixPrefab, "BrarerixMod");
                    scale = 1.0f;
                }
                else if (mode == 2)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "sealman", "seal" }, null, ref cachedSealPrefab, "SealMod");
                    scale = 0.85f;
                }
                else if (mode == 3)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "fairy", "bitch", "pixie", "keiju" }, null, ref cachedFairyPrefab, "FairyMod", "Fairy");
                    scale = 0.85f;
                }
                else if (mode == 4)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "seagull", "gull", "lokki", "bird" }, null, ref cachedSeagullPrefab, "SeagullMod", "Seagull");
                    scale = 0.9f;
                }
                else if (mode == 5)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "bibi", "beebee" }, null, ref cachedBibiPrefab, "BibiMod");
                    scale = 0.85f;
                }
                else if (mode == 6)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "redcap", "red_cap", "red cap", "punahilkka", "punamyssy", "evilgnome", "badgnome" }, new string[] { "cannon", "gun", "turret", "launcher", "weapon", "item", "trap" }, ref cachedRedcapPrefab, "RedcapMod");
                    scale = 0.95f;
                }
                else if (mode == 7)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "boar", "wildboar", "pig", "hog", "villisika" }, null, ref cachedBoarPrefab, "BoarMod");
                    scale = 0.95f;
                }
                else if (mode == 8)
                {
                    targetPrefab = FindPrefabByKeywords(new string[] { "dog", "hound", "koira", "bulldog", "wolf", "pitbull", "mutt" }, new string[] { "house", "kennel", "park", "bowl", "toy", "bone", "food", "blocker" }, ref cachedDogPrefab, "DogMod", "Dog");
                    scale = 0.95f;
                }

                // A skin is applied only when its prefab was found, and the handler is added the
                // first time one is applied. A mode above 0 whose prefab is missing, or a number
                // outside 1 to 8, leaves the handler as it was.
                if (mode > 0 && targetPrefab != null)
                {
                    if (handler == null)
                    {
                        handler = player.gameObject.AddComponent<BrarerixGnomeVisualHandler>();
                    }
                    handler.SetSkinMode(player, mode, targetPrefab, scale);
                }
                else if (mode == 0 && handler != null)
                {
                    // Mode 0 only resets a player who already has a handler; no handler is added
                    // just to show Normal.
                    handler.SetSkinMode(player, 0, null, 1.0f);
                }
            }
        }
    }
}
