// Stand-in for the game's Assembly-CSharp (global namespace): PlayerAction_Build, PlayerAction_Inspect,
// BuildTool, BuildTool_Click, BuildTool_BlueprintPaste, BuildPreview, ConstructionModuleComponent,
// ConstructTarget, ConstructTargetExtra, BuildingParameters, BlueprintUtils, BlueprintData,
// BlueprintBuilding. Plain working replacement written from src/'s use; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class PlayerAction_Build
{
    public Player player;
    public PlanetFactory factory;
    public BuildTool_Click clickTool;
    public BuildTool_BlueprintPaste blueprintPasteTool;

    public PlayerAction_Build(Player player)
    {
        this.player = player;
        factory = player.factory;
        clickTool = new BuildTool_Click { player = player, factory = factory };
        blueprintPasteTool = new BuildTool_BlueprintPaste { player = player, factory = factory };
    }

    // Dismantles a building (objId > 0) or a prebuild (objId < 0): its item goes back to the package
    // (a prebuild's only once paid), then the object is removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoDismantleObject(int objId)
    {
        if (factory == null || objId == 0) return;
        int itemId;
        int count;
        if (objId > 0)
        {
            itemId = factory.entityPool[objId].protoId;
            count = factory.entityPool[objId].id == objId ? 1 : 0;
        }
        else
        {
            PrebuildData pb = factory.prebuildPool[-objId];
            itemId = pb.protoId;
            count = pb.id == -objId && pb.itemRequired == 0 ? 1 : 0;
        }
        if (itemId > 0 && count > 0) player.TryAddItemToPackage(itemId, count, 0, true, objId, false);
        factory.DismantleFinally(player, objId);
    }
}

public class PlayerAction_Inspect
{
    public Player player;
    public int hoveringEntityId;
    public int hoveringPrebuildId;
    public bool hoveringPrebuildTooFar;
    public bool hasSupport;
    public bool hasEnoughItem;
    public int inspectId;

    public PlayerAction_Inspect(Player player) { this.player = player; }

    // Host-facing: the mouse over an object (entity id > 0, prebuild -id, 0 nothing).
    public void SetHover(int objId)
    {
        hoveringEntityId = objId > 0 ? objId : 0;
        hoveringPrebuildId = objId < 0 ? -objId : 0;
        hoveringPrebuildTooFar = false;
        hasSupport = true;
        hasEnoughItem = false;
        PlanetFactory factory = player.factory;
        if (hoveringPrebuildId > 0 && factory != null && hoveringPrebuildId < factory.prebuildCursor)
        {
            PrebuildData pb = factory.prebuildPool[hoveringPrebuildId];
            hasEnoughItem = pb.id == hoveringPrebuildId && player.package.GetItemCount(pb.protoId) >= pb.itemRequired;
        }
    }

    // With instant construction on, the hovered prebuild is paid from the package and built at once.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GameTick(long timei)
    {
        PlanetFactory factory = player.factory;
        if (!VFInput.instantConstruct || factory == null || hoveringPrebuildId <= 0 || hoveringPrebuildTooFar || !hasSupport || !hasEnoughItem) return;
        int prebuildId = hoveringPrebuildId;
        hoveringPrebuildId = 0;
        PrebuildData pb = factory.prebuildPool[prebuildId];
        if (pb.id != prebuildId) return;
        if (pb.itemRequired > 0)
        {
            int itemId = pb.protoId;
            int count = pb.itemRequired;
            int inc;
            player.package.TakeTailItems(ref itemId, ref count, out inc, false);
            if (count < pb.itemRequired)
            {
                player.TryAddItemToPackage(pb.protoId, count, inc, true, 0, false);
                return;
            }
        }
        factory.BuildFinally(player, prebuildId, true, false);
    }
}

public class BuildTool
{
    public Player player;
    public PlanetFactory factory;
    public List<BuildPreview> buildPreviews = new List<BuildPreview>();
}

// Click building: each new preview uses one item from the hand and becomes a paid prebuild.
public class BuildTool_Click : BuildTool
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePrebuilds()
    {
        for (int i = 0; i < buildPreviews.Count; i++)
        {
            BuildPreview bp = buildPreviews[i];
            if (bp.objId != 0 || bp.item == null) continue;
            if (player.inhandItemId != bp.item.ID || player.inhandItemCount <= 0) continue;
            int inc;
            if (player.UseHandItems(1, out inc) <= 0) continue;
            PrebuildData pb = new PrebuildData
            {
                protoId = bp.item.ID, pos = bp.lpos, rot = bp.lrot,
                paramCount = bp.paramCount, parameters = bp.parameters,
            };
            bp.objId = -factory.AddPrebuildDataWithComponents(pb);
        }
    }
}

// Blueprint paste: one prebuild per blueprint building, paid from the package when it holds the
// item, else left as a ghost that drones pay later.
public class BuildTool_BlueprintPaste : BuildTool
{
    public BlueprintData blueprint;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreatePrebuilds()
    {
        buildPreviews.Clear();
        if (blueprint == null || blueprint.buildings == null) return;
        foreach (BlueprintBuilding b in blueprint.buildings)
        {
            if (b == null) continue;
            // In this stub each preview always faces Quaternion.identity, because its blueprint
            // buildings hold no yaw; in the game, a blueprint building's yaw sets the rotation of
            // its preview.
            BuildPreview bp = new BuildPreview { item = LDB.items.Select(b.itemId), lpos = b.localOffset, lrot = Quaternion.identity };
            if (bp.item == null) continue;
            if (b.parameters != null) bp.SetParameters(b.parameters.Length, b.parameters);
            int itemId = b.itemId;
            int count = 1;
            int inc;
            player.package.TakeTailItems(ref itemId, ref count, out inc, false);
            PrebuildData pb = new PrebuildData
            {
                protoId = b.itemId, pos = bp.lpos, rot = bp.lrot, itemRequired = count > 0 ? 0 : 1,
                paramCount = bp.paramCount, parameters = bp.parameters,
            };
            bp.objId = -factory.AddPrebuildDataWithComponents(pb);
            buildPreviews.Add(bp);
        }
    }
}

public class BuildPreview
{
    public int objId;              // < 0: -prebuild id once placed
    public ItemProto item;
    public Vector3 lpos;
    public Quaternion lrot = Quaternion.identity;
    public int paramCount;
    public int[] parameters;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetParameters(int count, int[] paramArr)
    {
        paramCount = count;
        parameters = new int[count];
        if (paramArr != null) Array.Copy(paramArr, parameters, Math.Min(count, paramArr.Length));
    }
}

public struct ConstructTarget
{
    public int objectId;
    public float value;
}

public struct ConstructTargetExtra
{
    public int objectId;
    public float value;
    public float value2;
}

// The mecha's construction drones: pay ghost prebuilds from the package, then build paid prebuilds
// (one group of up to 4 per tick) and repair damaged buildings from cached target lists.
public class ConstructionModuleComponent
{
    public const int GroupSize = 4;

    public int id;
    public int entityId;
    public ConstructTarget[] buildTargets = new ConstructTarget[64];
    public int buildTargetTotalCount;
    public ConstructTargetExtra[] repairTargets = new ConstructTargetExtra[16];
    public int repairTargetTotalCount;
    public long dronesLaunched;

    // Host-facing: one drone tick for the player's factory.
    public void GameTick(PlanetFactory factory, Player player)
    {
        PlaceItems(factory, player);
        if (buildTargetTotalCount == 0) SearchBuildTargets(factory);
        PreLaunchDrone(factory, player);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlaceItems(PlanetFactory factory, Player player)
    {
        for (int i = 1; i < factory.prebuildCursor; i++)
        {
            PrebuildData pb = factory.prebuildPool[i];
            if (pb.id != i || pb.isDestroyed || pb.itemRequired <= 0) continue;
            int itemId = pb.protoId;
            int count = pb.itemRequired;
            int inc;
            player.package.TakeTailItems(ref itemId, ref count, out inc, false);
            if (count <= 0) continue;
            factory.prebuildPool[i].itemRequired -= count;
            factory.NotifyPrebuildChange(i, 3);
        }
    }

    // Caches the paid prebuilds, GroupSize per drone group.
    void SearchBuildTargets(PlanetFactory factory)
    {
        Array.Clear(buildTargets, 0, buildTargets.Length);
        int n = 0;
        for (int i = 1; i < factory.prebuildCursor && n < buildTargets.Length; i++)
        {
            PrebuildData pb = factory.prebuildPool[i];
            if (pb.id == i && !pb.isDestroyed && pb.itemRequired == 0) buildTargets[n++].objectId = i;
        }
        buildTargetTotalCount = n;
    }

    // Sends drones to the first cached build group and the first repair target, reading the cache
    // as it is: a target that went away meanwhile gets a drone that finds nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void PreLaunchDrone(PlanetFactory factory, Player player)
    {
        if (buildTargetTotalCount > 0)
        {
            for (int s = 0; s < GroupSize; s++)
            {
                int objId = buildTargets[s].objectId;
                if (objId == 0) continue;
                PrebuildData pb = factory.prebuildPool[objId];
                dronesLaunched++;
                // In this stub the prebuild is finished in the same tick its drone is counted as
                // launched; in the game, a construction drone first flies to the prebuild and
                // builds it when it arrives.
                if (pb.id == objId && !pb.isDestroyed && pb.itemRequired == 0) factory.BuildFinally(player, objId, true, false);
            }
            Array.Copy(buildTargets, GroupSize, buildTargets, 0, buildTargets.Length - GroupSize);
            Array.Clear(buildTargets, buildTargets.Length - GroupSize, GroupSize);
            buildTargetTotalCount = 0;
            foreach (ConstructTarget t in buildTargets) if (t.objectId != 0) buildTargetTotalCount++;
        }
        if (repairTargetTotalCount > 0 && repairTargets[0].objectId != 0)
        {
            ConstructStat cs = factory.constructionSystem.constructStats.buffer[repairTargets[0].objectId];
            CombatStat[] combat = factory.skillSystem.combatStats.buffer;
            int combatId = factory.entityPool[cs.entityId].combatStatId;
            // Repair likewise restores the building's hp to hpMax at the moment of launch; in the
            // game, a repair drone flies to the building before its hp is restored.
            combat[combatId].hp = combat[combatId].hpMax;
            dronesLaunched++;
            Array.Copy(repairTargets, 1, repairTargets, 0, repairTargets.Length - 1);
            repairTargets[repairTargets.Length - 1] = default(ConstructTargetExtra);
            repairTargetTotalCount--;
        }
    }
}

// A building's settings: its recipe and its filter (sorter filter or splitter output filter).
public struct BuildingParameters
{
    public static BuildingParameters clipboard;

    public int itemId;
    public int recipeId;
    public int filterId;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyFromFactoryObject(int objectId, PlanetFactory factory, bool copyInserters, bool copyLogistics)
    {
        return ReadFrom(objectId, factory);
    }

    // Reads a building's item, recipe and filter (the blueprint maker reads buildings this way too).
    internal bool ReadFrom(int objectId, PlanetFactory factory)
    {
        if (factory == null || objectId <= 0 || objectId >= factory.entityCursor || factory.entityPool[objectId].id != objectId) return false;
        EntityData e = factory.entityPool[objectId];
        itemId = e.protoId;
        recipeId = e.assemblerId > 0 ? factory.factorySystem.assemblerPool[e.assemblerId].recipeId : 0;
        filterId = e.inserterId > 0 ? factory.factorySystem.inserterPool[e.inserterId].filter
            : (e.splitterId > 0 ? factory.cargoTraffic.splitterPool[e.splitterId].outFilter : 0);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PasteToFactoryObject(int objectId, PlanetFactory factory)
    {
        if (factory == null || objectId <= 0 || objectId >= factory.entityCursor || factory.entityPool[objectId].id != objectId) return false;
        EntityData e = factory.entityPool[objectId];
        if (itemId != 0 && e.protoId != itemId) return false;
        if (e.inserterId > 0) factory.factorySystem.inserterPool[e.inserterId].filter = filterId;
        if (e.splitterId > 0) factory.cargoTraffic.splitterPool[e.splitterId].outFilter = filterId;
        RecipeProto r = recipeId > 0 && LDB.recipes != null ? LDB.recipes.Select(recipeId) : null;
        if (e.assemblerId > 0 && r != null)
            factory.factorySystem.assemblerPool[e.assemblerId].SetRecipe(r.ID, r.Type,
                new RecipeExecuteData(r.Items, r.ItemCounts, r.Results, r.ResultCounts, r.TimeSpend));
        return true;
    }

    // A pasted prebuild's settings onto the building made from it (parameters win when present).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ApplyPrebuildParametersToEntity(int entityId, int recipeId, int filterId, int[] parameters, string bpName, PlanetFactory factory)
    {
        BuildingParameters p = new BuildingParameters { recipeId = recipeId, filterId = filterId };
        if (parameters != null) p.FromParamsArray(parameters);
        p.PasteToFactoryObject(entityId, factory);
    }

    // Layout: [recipeId, filterId]; readers ignore anything after.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ToParamsArray(ref int[] _parameters, ref int _paramCount)
    {
        if (_parameters == null || _parameters.Length < 2) _parameters = new int[2];
        _parameters[0] = recipeId;
        _parameters[1] = filterId;
        _paramCount = 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FromParamsArray(int[] _parameters)
    {
        recipeId = _parameters != null && _parameters.Length > 0 ? _parameters[0] : 0;
        filterId = _parameters != null && _parameters.Length > 1 ? _parameters[1] : 0;
    }
}

public class BlueprintData
{
    public BlueprintBuilding[] buildings;
}

public class BlueprintBuilding
{
    public int index;
    public int itemId;
    public Vector3 localOffset;
    public int[] parameters;
}

public static class BlueprintUtils
{
    // Records the given buildings of the planet's factory (item, place, settings) into the blueprint.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GenerateBlueprintData(BlueprintData _blueprintData, PlanetData _planet, PlanetAuxData _planetAux,
        int[] _objIds, int _objCount, float _divideLongitude, uint[] _buildingTypes, bool _includeBelts)
    {
        // In this stub _planetAux, _divideLongitude, _buildingTypes and _includeBelts are ignored,
        // and each entity's planet position is stored as its localOffset; the game stores
        // positions relative to the blueprint's area, so a blueprint can be pasted anywhere.
        PlanetFactory factory = _planet == null ? null : _planet.factory;
        if (_blueprintData == null || factory == null || _objIds == null) return false;
        List<BlueprintBuilding> list = new List<BlueprintBuilding>();
        for (int i = 0; i < _objCount && i < _objIds.Length; i++)
        {
            BuildingParameters p = new BuildingParameters();
            if (!p.ReadFrom(_objIds[i], factory)) continue;
            int[] parameters = null;
            int count = 0;
            p.ToParamsArray(ref parameters, ref count);
            if (parameters.Length != count) Array.Resize(ref parameters, count);
            EntityData e = factory.entityPool[_objIds[i]];
            list.Add(new BlueprintBuilding { index = list.Count, itemId = e.protoId, localOffset = e.pos, parameters = parameters });
        }
        _blueprintData.buildings = list.ToArray();
        return list.Count > 0;
    }
}
