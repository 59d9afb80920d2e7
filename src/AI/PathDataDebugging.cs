/*
 * Adds pathfinding debug visualisation driven each frame by a mod-loader update callback. Start
 * adds a directional light, switches the main camera to forward rendering and registers the
 * callback. On each update the callback makes sure every connected player has one
 * PathDataDebuggingAction, created on first sight and cached by player, and then queues it. The
 * callback also copies the inspector MaxDraws value into the static MAX_DRAWS.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Recipes;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace AI
{
    public class PathDataDebugging : MonoBehaviour
    {
        public Material Material;
        public Mesh Mesh;

        /// <summary>
        /// Keyed by player so each player keeps one action across frames; entries are added here
        /// but never removed.
        /// </summary>
        private Dictionary<Players.Player, PathDataDebuggingAction> pathData = new();
        public bool InvertPathDirection;
        public bool DrawBannerPath;
        public bool DrawCustomPath;
        public bool DrawShopPath;
        public bool DrawFlowfield;
        public bool DrawConnectedNavMeshes;
        public bool DrawNearbyMeshes;
        public bool DrawNodes;
        public bool DrawIntraConnections;
        public bool DrawInterConnections;
        public bool DrawPortals;
        public bool DrawLandmarks;
        public bool UseReferencePathfinder;
        public bool VisualisePath;
        public bool VisualiseNodes;
        public bool VisualisePortalNodes;
        public bool VisualiseMeshNodes;
        public bool DoProfiling;
        [Range(1, 1500)] public float MaxMovementCost;
        [Range(1, 20000)] public int NodeIterationLimit;
        [Range(0, 75)] public float VisualiseNodesMaxMilliseconds;
        [Range(1, 2)] public float HeuristicAggressionPrecise;
        [Range(1, 2)] public float HeuristicAggressionPortal;
        [Range(1, 2)] public float HeuristicAggressionMesh;
        [Range(20000, 250000)] public int MaxDraws;
        /// <summary>
        /// Refreshed from MaxDraws on every update, even when Instance is null, so code without a
        /// reference to this component can read the current limit.
        /// </summary>
        public static int MAX_DRAWS;

        public int UsedNodeCount;
        public int FoundPathPositionCount;
        public float FoundPathStepLength;
        public float FoundPathMovementCost;
        public float CalculatedPathMovementCost;
        public bool ColorIsHeuristic;
        public bool ColorIsSteps;
        public bool ColorIsStepsLeft;
        public int CustomPathStart_X;
        public int CustomPathStart_Y;
        public int CustomPathStart_Z;
        public int CustomPathGoal_X;
        public int CustomPathGoal_Y;
        public int CustomPathGoal_Z;

        /// <summary>
        /// Set in Start before the callback is registered; the callback reaches the player cache
        /// through it.
        /// </summary>
        public static PathDataDebugging Instance;

        void Start()
        {
            // Creates a new GameObject with a directional light whose forward vector points mostly
            // along +Y.
            var lightObject = new GameObject( ).AddComponent<Light>( );
            lightObject.type = LightType.Directional;
            lightObject.transform.forward = new Vector3(0.1f, 0.9f, 0.1f);
            
            Instance = this;

            Camera.main.renderingPath = RenderingPath.Forward;

            ModLoader.Callbacks.OnUpdate.AddCallback(() =>
            {
                if (Instance != null)
                {
                    List<Players.Player> connectedPlayers = Players.ConnectedPlayers;
                    for( int i = 0; i < connectedPlayers.Count; i++ )
                    {
                        var player = connectedPlayers[i];
                
                        // The first time a player appears in the connected list, an action is
                        // built and stored; later frames reuse that same action.
                        if (!Instance.pathData.TryGetValue(player, out var action))
                        {
                            action = new PathDataDebuggingAction(this, player);
                            Instance.pathData[player] = action;
                        }

                        // Runs for every connected player on every update, not only for newly
                        // added players.
                        action.Queue( );
                    }
                }
                
                MAX_DRAWS = MaxDraws;
            }, new ModLoader.ModCallbackDescription("PathDataDebugging"));
            ModLoader.Callbacks.OnUpdate.Sort();
        }
    }
}
