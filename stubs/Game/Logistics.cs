// Stand-in for the game's Assembly-CSharp (global namespace): CargoTraffic, CargoPath, CargoContainer,
// BeltComponent, SplitterComponent, SpraycoaterComponent, InserterComponent and the inserter part of
// FactorySystem. Plain working replacement written from src/'s use; not the game's code.
using System;
using System.Runtime.CompilerServices;

// A belt path is a byte buffer; cargo moves from the head (index 0) to the end (pathLength - 1).
// One cargo takes ten bytes: 246,247,248,249,250, four id digits (base 100) each plus one, 255.
// The byte 250 is the cargo's marker index.
public class CargoPath
{
    public int id;
    public byte[] buffer;
    public int pathLength;
    public CargoContainer cargoContainer;
    public int outputPathId;
    public CargoTraffic traffic;

    public CargoPath(int id, int length, CargoContainer container, CargoTraffic traffic)
    {
        this.id = id;
        buffer = new byte[length];
        pathLength = length;
        cargoContainer = container;
        this.traffic = traffic;
    }

    public static int DecodeCargoId(byte[] b, int marker)
    {
        return b[marker + 1] - 1 + (b[marker + 2] - 1) * 100 + (b[marker + 3] - 1) * 10000 + (b[marker + 4] - 1) * 1000000;
    }

    // Writes the ten bytes of a cargo whose marker lands at marker.
    private void WriteCargo(int marker, int cargoId)
    {
        int start = marker - 4;
        for (int k = 0; k < 5; k++) buffer[start + k] = (byte)(246 + k);
        for (int k = 0; k < 4; k++)
        {
            buffer[marker + 1 + k] = (byte)(cargoId % 100 + 1);
            cargoId /= 100;
        }
        buffer[marker + 5] = 255;
    }

    private bool IsBlank(int from, int count)
    {
        if (from < 0 || from + count > pathLength) return false;
        for (int i = from; i < from + count; i++) if (buffer[i] != 0) return false;
        return true;
    }

    // Marker index of the first cargo with a byte in [index, index + length), or -1.
    public int FindCargoMarker(int index, int length)
    {
        int end = Math.Min(index + length, pathLength);
        for (int i = Math.Max(index, 0); i < end; i++)
        {
            byte b = buffer[i];
            if (b >= 246 && b <= 250) return i + 250 - b;
            if (b == 255) return i - 5;
        }
        return -1;
    }

    public bool TryInsertItem(int index, int itemId, byte stack, byte inc)
    {
        if (!IsBlank(index - 4, 10)) return false;
        InsertItemDirect(index, itemId, stack, inc);
        return true;
    }

    public void InsertItemDirect(int index, int itemId, byte stack, byte inc)
    {
        WriteCargo(index, cargoContainer.AddCargo(itemId, stack, inc));
    }

    // Adds to a same-item cargo at index with room, else puts a new cargo there.
    public bool TryInsertItemWithStackIncreasement(int index, int itemId, int maxStack, ref int itemCount, ref int itemInc)
    {
        if (itemCount <= 0) return false;
        int marker = FindCargoMarker(index - 4, 10);
        if (marker >= 0)
        {
            int cargoId = DecodeCargoId(buffer, marker);
            Cargo[] pool = cargoContainer.cargoPool;
            int room = maxStack - pool[cargoId].stack;
            if (pool[cargoId].item != itemId || room <= 0) return false;
            int n = Math.Min(room, itemCount);
            int addInc = itemInc * n / itemCount;
            pool[cargoId].stack = (byte)(pool[cargoId].stack + n);
            pool[cargoId].inc = (byte)(pool[cargoId].inc + addInc);
            itemCount -= n;
            itemInc -= addInc;
            return true;
        }
        int take = Math.Min(maxStack, itemCount);
        int takeInc = itemInc * take / itemCount;
        if (!TryInsertItem(index, itemId, (byte)take, (byte)takeInc)) return false;
        itemCount -= take;
        itemInc -= takeInc;
        return true;
    }

    // Vanilla window pick: the first cargo in [index, index + length) is taken when it passes
    // the filter (0 = any) and the needs (null = any, else its first six slots).
    public int TryPickItem(int index, int length, int filter, out byte stack, out byte inc)
    {
        return PickFirst(index, length, filter, null, out stack, out inc);
    }

    public int TryPickItem(int index, int length, int filter, int[] needs, out byte stack, out byte inc)
    {
        return PickFirst(index, length, filter, needs, out stack, out inc);
    }

    private int PickFirst(int index, int length, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 0;
        inc = 0;
        int marker = FindCargoMarker(index, length);
        if (marker < 4 || marker + 5 >= pathLength) return 0;
        Cargo cargo = cargoContainer.cargoPool[DecodeCargoId(buffer, marker)];
        int item = cargo.item;
        if (filter != 0 && item != filter) return 0;
        if (needs != null && Array.IndexOf(needs, item, 0, Math.Min(6, needs.Length)) < 0) return 0;
        stack = (byte)cargo.stack;
        inc = (byte)cargo.inc;
        RemoveCargoAtIndexDirect(marker);
        return item;
    }

    // Clears the ten bytes around marker (marker - 4 .. marker + 5) and frees the cargo.
    public void RemoveCargoAtIndexDirect(int index)
    {
        int cargoId = DecodeCargoId(buffer, index);
        Array.Clear(buffer, index - 4, 10);
        cargoContainer.RemoveCargo(cargoId);
    }

    // Start index of a free ten-byte block at the head, or -1 when the head is occupied.
    public int TestBlankAtHead()
    {
        return IsBlank(0, 10) ? 0 : -1;
    }

    public void InsertCargoAtHeadDirect(int cargoId, int headIndex)
    {
        WriteCargo(headIndex + 4, cargoId);
    }

    // Id of the cargo that reached the end of the path, or -1.
    public int GetCargoIdAtRear()
    {
        if (pathLength < 10 || buffer[pathLength - 1] != 255) return -1;
        return DecodeCargoId(buffer, pathLength - 6);
    }

    // Cuts the cargo at the end out of the buffer and returns its id; the cargo stays in the container.
    public int TryPickCargoAtEnd()
    {
        int cargoId = GetCargoIdAtRear();
        if (cargoId >= 0) Array.Clear(buffer, pathLength - 10, 10);
        return cargoId;
    }

    // Moves every cargo one byte toward the end per step; a cargo at the end passes to the output path.
    public void Update(int steps)
    {
        for (int s = 0; s < steps; s++)
        {
            for (int i = pathLength - 1; i >= 9; i--)
            {
                if (buffer[i] != 255) continue;
                if (i == pathLength - 1)
                {
                    CargoPath next = outputPathId > 0 ? traffic.GetCargoPath(outputPathId) : null;
                    int head = next == null ? -1 : next.TestBlankAtHead();
                    if (head >= 0) next.InsertCargoAtHeadDirect(TryPickCargoAtEnd(), head);
                }
                else if (buffer[i + 1] == 0)
                {
                    Array.Copy(buffer, i - 9, buffer, i - 8, 10);
                    buffer[i - 9] = 0;
                }
                i -= 9;
            }
        }
    }
}

public class CargoContainer
{
    public Cargo[] cargoPool = new Cargo[64];
    public int cargoCount;
    private int cursor = 1;
    private readonly System.Collections.Generic.Stack<int> recycle = new System.Collections.Generic.Stack<int>();

    public int AddCargo(int item, byte stack, byte inc)
    {
        int id = recycle.Count > 0 ? recycle.Pop() : cursor++;
        if (id >= cargoPool.Length) Array.Resize(ref cargoPool, cargoPool.Length * 2);
        cargoPool[id].item = item;
        cargoPool[id].stack = stack;
        cargoPool[id].inc = inc;
        cargoCount++;
        return id;
    }

    public void RemoveCargo(int index)
    {
        if (index <= 0 || index >= cargoPool.Length || cargoPool[index].item == 0) return;
        cargoPool[index] = default(Cargo);
        recycle.Push(index);
        cargoCount--;
    }
}

public struct BeltComponent
{
    public int id;
    public int entityId;
    public int speed;
    public int segPathId;
    public int segIndex;
    public int segPivotOffset;
    public int segLength;
    public int outputId;
}

public struct SplitterComponent
{
    public int id;
    public int entityId;
    public int beltA, beltB, beltC, beltD;
    public int input0, input1, input2, input3;
    public int output0, output1, output2, output3;
    public bool inPriority;
    public bool outPriority;
    public int outFilter;
    public int prioritySlotPresets;
    public int topId;

    internal int BeltOfSlot(int slot)
    {
        return slot == 0 ? beltA : slot == 1 ? beltB : slot == 2 ? beltC : slot == 3 ? beltD : 0;
    }

    internal int[] Inputs() { return new int[] { input0, input1, input2, input3 }; }
    internal int[] Outputs() { return new int[] { output0, output1, output2, output3 }; }

    internal void SetInputs(int[] v) { input0 = v[0]; input1 = v[1]; input2 = v[2]; input3 = v[3]; }
    internal void SetOutputs(int[] v) { output0 = v[0]; output1 = v[1]; output2 = v[2]; output3 = v[3]; }

    // The served entry goes to the back of the list; a priority entry 0 keeps its place.
    private static void Rotate(int[] list, int index, bool priority)
    {
        int n = 0;
        while (n < 4 && list[n] != 0) n++;
        if (index < 0 || index >= n || (priority && index == 0)) return;
        int served = list[index];
        Array.Copy(list, index + 1, list, index, n - 1 - index);
        list[n - 1] = served;
    }

    // Moves a belt to the front of a list (priority slot).
    private static void ToFront(int[] list, int belt)
    {
        int at = Array.IndexOf(list, belt);
        if (at <= 0) return;
        Array.Copy(list, 0, list, 1, at);
        list[0] = belt;
    }

    public void InputAlternate(int inputIndex)
    {
        int[] l = Inputs();
        Rotate(l, inputIndex, inPriority);
        SetInputs(l);
    }

    public void OutputAlternate(int outputIndex)
    {
        int[] l = Outputs();
        Rotate(l, outputIndex, outPriority);
        SetOutputs(l);
    }

    // prioritySlotPresets: low four bits = 1 + input priority slot, next four = 1 + output priority slot.
    public void CheckPriorityPreset()
    {
        if (prioritySlotPresets == 0) return;
        int inSlot = (prioritySlotPresets & 15) - 1;
        int outSlot = (prioritySlotPresets >> 4 & 15) - 1;
        int[] ins = Inputs();
        int[] outs = Outputs();
        inPriority = inSlot >= 0 && Array.IndexOf(ins, BeltOfSlot(inSlot)) >= 0 && BeltOfSlot(inSlot) != 0;
        outPriority = outSlot >= 0 && Array.IndexOf(outs, BeltOfSlot(outSlot)) >= 0 && BeltOfSlot(outSlot) != 0;
        if (inPriority) ToFront(ins, BeltOfSlot(inSlot));
        if (outPriority) ToFront(outs, BeltOfSlot(outSlot));
        SetInputs(ins);
        SetOutputs(outs);
        prioritySlotPresets = 0;
    }
}

public struct SpraycoaterComponent
{
    public int id;
    public int entityId;
    public int cargoBeltId;
    public int incommingBeltId;
    public int incItemId;
    public int incAbility;
    public int incCount;
    public int extraIncCount;
    public int incCapacity;

    // Proliferator items (ItemProto.Ability > 0): points per spray, and 12 sprays per point of ability.
    public static int ProliferatorAbility(int itemId, out int sprays)
    {
        ItemProto proto = LDB.items == null ? null : LDB.items.Select(itemId);
        int ability = proto == null ? 0 : proto.Ability;
        sprays = 12 * ability;
        return ability;
    }

    // Loads the proliferator pack at the end of the supply belt while it fits.
    private void LoadSupply(CargoTraffic cargoTraffic, int[] consumeRegister)
    {
        CargoPath supply = cargoTraffic.PathOfBelt(incommingBeltId);
        int cargoId = supply == null ? -1 : supply.GetCargoIdAtRear();
        if (cargoId <= 0) return;
        Cargo pack = supply.cargoContainer.cargoPool[cargoId];
        int sprays;
        int ability = ProliferatorAbility(pack.item, out sprays);
        int add = sprays * pack.stack;
        if (ability <= 0 || (incCount > 0 && ability != incAbility) || incCount + extraIncCount + add > incCapacity) return;
        supply.TryPickCargoAtEnd();
        supply.cargoContainer.RemoveCargo(cargoId);
        int level = Math.Min(pack.inc / pack.stack, Cargo.incTableMilli.Length - 1);
        incItemId = pack.item;
        incAbility = ability;
        incCount += add;
        extraIncCount += (int)(add * Cargo.incTableMilli[level]);
        if (consumeRegister != null && pack.item < consumeRegister.Length) consumeRegister[pack.item] += pack.stack;
    }

    // Loads sprays from the supply belt, then sprays the pack passing the coater's pivot on its belt:
    // each item of a pack below incAbility points gets incAbility points, one spray per item.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(CargoTraffic cargoTraffic, AnimData[] animPool, int[] consumeRegister)
    {
        LoadSupply(cargoTraffic, consumeRegister);
        CargoPath path = cargoTraffic.PathOfBelt(cargoBeltId);
        if (path == null || incAbility <= 0) return;
        BeltComponent belt = cargoTraffic.beltPool[cargoBeltId];
        int marker = path.FindCargoMarker(belt.segIndex + belt.segPivotOffset - 2, 5);
        if (marker < 4 || marker + 5 >= path.pathLength) return;
        int cargoId = CargoPath.DecodeCargoId(path.buffer, marker);
        Cargo[] pool = path.cargoContainer.cargoPool;
        int num5 = pool[cargoId].stack;
        if (num5 <= 0 || pool[cargoId].inc >= num5 * incAbility || incCount + extraIncCount < num5) return;
        pool[cargoId].inc = (byte)(num5 * incAbility);
        int fromExtra = Math.Min(extraIncCount, num5);
        extraIncCount -= fromExtra;
        incCount -= num5 - fromExtra;
    }
}

public class CargoTraffic
{
    public PlanetData planet;
    public PlanetFactory factory;
    public CargoContainer container = new CargoContainer();
    public BeltComponent[] beltPool = new BeltComponent[16];
    public int beltCursor = 1;
    public CargoPath[] pathPool = new CargoPath[16];
    public int pathCursor = 1;
    public SplitterComponent[] splitterPool = new SplitterComponent[8];
    public int splitterCursor = 1;
    public SpraycoaterComponent[] spraycoaterPool = new SpraycoaterComponent[8];
    public int spraycoaterCursor = 1;
    public bool splitterAsync;
    public int[] consumeRegister = new int[12000];

    public CargoTraffic() { }

    public CargoTraffic(PlanetData planet, PlanetFactory factory)
    {
        this.planet = planet;
        this.factory = factory;
    }

    public CargoPath GetCargoPath(int pathId)
    {
        return pathId > 0 && pathId < pathCursor ? pathPool[pathId] : null;
    }

    public CargoPath PathOfBelt(int beltId)
    {
        return beltId > 0 && beltId < beltCursor && beltPool[beltId].id == beltId ? GetCargoPath(beltPool[beltId].segPathId) : null;
    }

    // A belt piece with its own path of `length` bytes; speed = bytes moved per tick.
    public int NewBeltComponent(int entityId, int speed, int length = 50)
    {
        if (beltCursor >= beltPool.Length) Array.Resize(ref beltPool, beltPool.Length * 2);
        if (pathCursor >= pathPool.Length) Array.Resize(ref pathPool, pathPool.Length * 2);
        int pathId = pathCursor++;
        pathPool[pathId] = new CargoPath(pathId, length, container, this);
        int id = beltCursor++;
        beltPool[id] = new BeltComponent { id = id, entityId = entityId, speed = speed, segPathId = pathId, segIndex = 0, segPivotOffset = length / 2, segLength = length };
        return id;
    }

    // Cargo leaving the end of beltId goes on at the head of outputBeltId.
    public void ConnectBelts(int beltId, int outputBeltId)
    {
        beltPool[beltId].outputId = outputBeltId;
        PathOfBelt(beltId).outputPathId = beltPool[outputBeltId].segPathId;
    }

    // Inserts one cargo with its marker at the belt's pivot + offset.
    public bool TryInsertItem(int beltId, int offset, int itemId, byte itemCount, byte itemInc)
    {
        CargoPath path = PathOfBelt(beltId);
        return path != null && path.TryInsertItem(beltPool[beltId].segIndex + beltPool[beltId].segPivotOffset + offset, itemId, itemCount, itemInc);
    }

    public bool TryInsertItemToBeltWithStackIncreasement(int beltId, int offset, int itemId, int maxStack, ref int itemCount, ref int itemInc)
    {
        CargoPath path = PathOfBelt(beltId);
        return path != null && path.TryInsertItemWithStackIncreasement(beltPool[beltId].segIndex + beltPool[beltId].segPivotOffset + offset, itemId, maxStack, ref itemCount, ref itemInc);
    }

    // Puts one cargo at the head of the belt; false when the head is occupied.
    public bool TryInsertItemAtHead(int beltId, int itemId, byte itemCount, byte itemInc)
    {
        CargoPath path = PathOfBelt(beltId);
        return path != null && path.TryInsertItem(beltPool[beltId].segIndex + 4, itemId, itemCount, itemInc);
    }

    // A sorter's pick from a belt: the five-byte window around the belt's pivot + offset.
    public int PickItemFromBelt(int beltId, int offset, int filter, int[] needs, out byte stack, out byte inc)
    {
        stack = 0;
        inc = 0;
        CargoPath path = PathOfBelt(beltId);
        if (path == null) return 0;
        int index = beltPool[beltId].segIndex + beltPool[beltId].segPivotOffset + offset - 2;
        return needs == null
            ? path.TryPickItem(index, 5, filter, out stack, out inc)
            : path.TryPickItem(index, 5, filter, needs, out stack, out inc);
    }

    public int NewSplitterComponent(int entityId)
    {
        if (splitterCursor >= splitterPool.Length) Array.Resize(ref splitterPool, splitterPool.Length * 2);
        int id = splitterCursor++;
        splitterPool[id] = new SplitterComponent { id = id, entityId = entityId };
        return id;
    }

    // Attaches a belt to port slot (0..3 = A..D) as an input or an output.
    public void ConnectToSplitter(int splitterId, int slot, int beltId, bool isOutput)
    {
        ref SplitterComponent sp = ref splitterPool[splitterId];
        if (slot == 0) sp.beltA = beltId; else if (slot == 1) sp.beltB = beltId; else if (slot == 2) sp.beltC = beltId; else sp.beltD = beltId;
        int[] list = isOutput ? sp.Outputs() : sp.Inputs();
        list[Array.IndexOf(list, 0)] = beltId;
        if (isOutput) sp.SetOutputs(list); else sp.SetInputs(list);
    }

    // The splitter window's filter pick: item for the port slot's output (0 clears).
    public void SetSplitterFilter(int splitterId, int slot, int itemId)
    {
        ref SplitterComponent sp = ref splitterPool[splitterId];
        sp.outFilter = itemId;
        int[] outs = sp.Outputs();
        int at = Array.IndexOf(outs, sp.BeltOfSlot(slot));
        sp.outPriority = itemId != 0 && at >= 0;
        if (at > 0)
        {
            Array.Copy(outs, 0, outs, 1, at);
            outs[0] = sp.BeltOfSlot(slot);
            sp.SetOutputs(outs);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSplitter(ref SplitterComponent sp)
    {
        MoveOneCargo(ref sp);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSplitterAsync(ref SplitterComponent sp)
    {
        MoveOneCargo(ref sp);
    }

    // Vanilla splitter: at most one cargo per call, from the first input whose end holds a cargo
    // to the first output with a blank head; with outFilter set, output0 takes only that item
    // and the other outputs take everything else.
    private void MoveOneCargo(ref SplitterComponent sp)
    {
        if (sp.prioritySlotPresets > 0) sp.CheckPriorityPreset();
        if (sp.input0 == 0 || sp.output0 == 0) return;
        int[] ins = sp.Inputs();
        int[] outs = sp.Outputs();
        for (int i = 0; i < 4 && ins[i] != 0; i++)
        {
            CargoPath inPath = PathOfBelt(ins[i]);
            int cargoId = inPath == null ? -1 : inPath.GetCargoIdAtRear();
            if (cargoId <= 0) continue;
            int item = container.cargoPool[cargoId].item;
            for (int o = 0; o < 4 && outs[o] != 0; o++)
            {
                if (sp.outFilter != 0 && (o == 0) != (item == sp.outFilter)) continue;
                CargoPath outPath = PathOfBelt(outs[o]);
                int head = outPath == null ? -1 : outPath.TestBlankAtHead();
                if (head < 0) continue;
                outPath.InsertCargoAtHeadDirect(inPath.TryPickCargoAtEnd(), head);
                sp.InputAlternate(i);
                sp.OutputAlternate(o);
                return;
            }
        }
    }

    public int NewSpraycoaterComponent(int entityId, int cargoBeltId, int incommingBeltId)
    {
        if (spraycoaterCursor >= spraycoaterPool.Length) Array.Resize(ref spraycoaterPool, spraycoaterPool.Length * 2);
        int id = spraycoaterCursor++;
        spraycoaterPool[id] = new SpraycoaterComponent { id = id, entityId = entityId, cargoBeltId = cargoBeltId, incommingBeltId = incommingBeltId, incCapacity = 600 };
        return id;
    }

    // One tick: spray coaters, splitters, then cargo movement on every path.
    public void GameTick(long time)
    {
        for (int i = 1; i < spraycoaterCursor; i++)
        {
            if (spraycoaterPool[i].id == i) spraycoaterPool[i].InternalUpdate(this, null, consumeRegister);
        }
        for (int i = 1; i < splitterCursor; i++)
        {
            if (splitterPool[i].id != i) continue;
            if (splitterAsync) UpdateSplitterAsync(ref splitterPool[i]);
            else UpdateSplitter(ref splitterPool[i]);
        }
        for (int i = 1; i < beltCursor; i++)
        {
            if (beltPool[i].id == i) PathOfBelt(i).Update(Math.Max(1, beltPool[i].speed));
        }
    }
}

// A sorter: picks from pickTarget and inserts into insertTarget (typed ids: type byte << 24 | id).
// stage: 0 = picking, 1 = carrying, 2 = inserting, 3 = returning.
public struct InserterComponent
{
    public int id;
    public int entityId;
    public uint pickTarget;
    public uint insertTarget;
    public int pickOffset;
    public int insertOffset;
    public int filter;
    public int stt;
    public int time;
    public int stage;
    public int itemId;
    public int itemCount;
    public int itemInc;
    public int stackCount;
    public bool bidirectional;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate(PlanetFactory factory, int[][] needsPool, AnimData[] animPool, float power)
    {
        Step(factory, needsPool, power);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdate_Bidirectional(PlanetFactory factory, int[][] needsPool, AnimData[] animPool, float power, bool isActive)
    {
        Step(factory, needsPool, power);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InternalUpdateNoAnim(PlanetFactory factory, int[][] needsPool, float power)
    {
        Step(factory, needsPool, power);
    }

    private void Step(PlanetFactory factory, int[][] needsPool, float power)
    {
        if (power < 0.1f) return;
        if (stage == 0)
        {
            int[] needs = needsPool != null && id < needsPool.Length ? needsPool[id] : null;
            byte stack;
            byte inc;
            int picked = factory.PickFrom(pickTarget, pickOffset, filter, needs, out stack, out inc);
            if (picked <= 0) return;
            itemId = picked;
            itemCount += stack;
            itemInc += inc;
            stackCount++;
            stage = 1;
            time = 0;
        }
        else if (stage == 1 || stage == 3)
        {
            if (++time < stt) return;
            stage = stage == 1 ? 2 : 0;
            time = 0;
        }
        else
        {
            byte remainInc;
            int inserted = factory.InsertInto(insertTarget, insertOffset, itemId, (byte)itemCount, (byte)itemInc, out remainInc);
            if (inserted <= 0) return;
            itemCount -= inserted;
            itemInc = remainInc;
            if (itemCount > 0) return;
            itemId = 0;
            itemCount = 0;
            itemInc = 0;
            stackCount = 0;
            stage = 3;
        }
    }
}

public partial class FactorySystem
{
    public InserterComponent[] inserterPool = new InserterComponent[16];
    public int inserterCursor = 1;
    // Needs of each inserter's insert target (first six slots), indexed by inserter id; null = any.
    public int[][] inserterNeedsPool = new int[16][];
    private static readonly AnimData[] inserterAnims = new AnimData[0];

    public int NewInserterComponent(int entityId, uint pickTarget, uint insertTarget, int filter, int stt)
    {
        if (inserterCursor >= inserterPool.Length)
        {
            Array.Resize(ref inserterPool, inserterPool.Length * 2);
            Array.Resize(ref inserterNeedsPool, inserterPool.Length);
        }
        int id = inserterCursor++;
        inserterPool[id] = new InserterComponent { id = id, entityId = entityId, pickTarget = pickTarget, insertTarget = insertTarget, filter = filter, stt = stt };
        return id;
    }

    public void GameTickInserters(long time, bool isActive)
    {
        for (int i = 1; i < inserterCursor; i++)
        {
            if (inserterPool[i].id != i) continue;
            if (inserterPool[i].bidirectional) inserterPool[i].InternalUpdate_Bidirectional(factory, inserterNeedsPool, inserterAnims, 1f, isActive);
            else if (isActive) inserterPool[i].InternalUpdate(factory, inserterNeedsPool, inserterAnims, 1f);
            else inserterPool[i].InternalUpdateNoAnim(factory, inserterNeedsPool, 1f);
        }
    }
}
