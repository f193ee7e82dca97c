// Stand-in for the game's Assembly-CSharp (global namespace): ManualBehaviour, UIRoot, UIGame, UIButton,
// UIInserterWindow, UISplitterWindow, UIItemPicker, UIStorageWindow, UIInventoryWindow, UIStorageGrid,
// UIHandTip, GameCamera. Plain working replacement written from src/'s use; not the game's code.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

// A UI part the game drives by hand: _Open/_Close/_Update call the _On* steps.
public class ManualBehaviour : MonoBehaviour
{
    public bool active;

    public void _Create() { _OnCreate(); }

    public void _Open()
    {
        if (active) return;
        active = true;
        gameObject.SetActive(true);
        _OnRegEvent();
        _OnOpen();
    }

    public void _Close()
    {
        if (!active) return;
        _OnUnregEvent();
        _OnClose();
        active = false;
        gameObject.SetActive(false);
    }

    public void _Update()
    {
        if (active) _OnUpdate();
    }

    protected virtual void _OnCreate() { }
    protected virtual void _OnOpen() { }
    protected virtual void _OnClose() { }
    protected virtual void _OnUpdate() { }
    protected virtual void _OnRegEvent() { }
    protected virtual void _OnUnregEvent() { }
}

public class UIRoot : MonoBehaviour
{
    public static UIRoot instance;
    public UIGame uiGame;

    // Host-facing: builds the game UI (UIGame and its windows) and sets UIRoot.instance.
    public static UIRoot Create()
    {
        GameObject go = new GameObject("UI Root", typeof(RectTransform));
        instance = go.AddComponent<UIRoot>();
        instance.uiGame = NewChild<UIGame>(go.transform, "Game UI");
        instance.uiGame._Create();
        instance.uiGame._Open();
        return instance;
    }

    // Each frame the game UI updates its open windows.
    private void Update()
    {
        if (uiGame != null) uiGame._Update();
    }

    public static T NewChild<T>(Transform parent, string name) where T : Component
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.AddComponent<T>();
    }

    // A window built closed.
    public static T NewWindow<T>(Transform parent, string name) where T : ManualBehaviour
    {
        T w = NewChild<T>(parent, name);
        w._Create();
        w.gameObject.SetActive(false);
        return w;
    }
}

public class UIGame : ManualBehaviour
{
    public UIInserterWindow inserterWindow;
    public UISplitterWindow splitterWindow;
    public UIItemPicker itemPicker;
    public UIStorageWindow storageWindow;
    public UIInventoryWindow inventoryWindow;
    public UIHandTip handTip;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnCreate()
    {
        inserterWindow = UIRoot.NewWindow<UIInserterWindow>(transform, "Inserter Window");
        splitterWindow = UIRoot.NewWindow<UISplitterWindow>(transform, "Splitter Window");
        itemPicker = UIRoot.NewWindow<UIItemPicker>(transform, "Item Picker");
        storageWindow = UIRoot.NewWindow<UIStorageWindow>(transform, "Storage Window");
        inventoryWindow = UIRoot.NewWindow<UIInventoryWindow>(transform, "Inventory Window");
        handTip = UIRoot.NewWindow<UIHandTip>(transform, "Hand Tip");
        handTip._Open();
    }

    protected override void _OnUpdate()
    {
        inserterWindow._Update();
        splitterWindow._Update();
        itemPicker._Update();
        storageWindow._Update();
        inventoryWindow._Update();
        handTip._Update();
    }
}

// A button raising onClick (left click) or onRightClick (right click) with its data.
public class UIButton : MonoBehaviour, IPointerClickHandler
{
    public int data;
    public event Action<int> onClick;
    public event Action<int> onRightClick;

    public void OnPointerClick(PointerEventData eventData)
    {
        Action<int> handler = eventData.button == PointerEventData.InputButton.Right ? onRightClick
            : eventData.button == PointerEventData.InputButton.Left ? onClick : null;
        if (handler != null) handler(data);
    }
}

public class UIInserterWindow : ManualBehaviour
{
    public PlanetFactory factory;
    public FactorySystem factorySystem;
    public int inserterId;
    public Text filterText;
    public UIButton filterButton;
    public UIButton resetFilterButton;

    protected override void _OnCreate()
    {
        filterText = UIRoot.NewChild<Text>(transform, "filter-text");
        filterButton = UIRoot.NewChild<UIButton>(transform, "filter-button");
        resetFilterButton = UIRoot.NewChild<UIButton>(transform, "reset-filter-button");
    }

    // Host-facing: the player opens the window of a sorter.
    public void OpenFor(PlanetFactory factory, int inserterId)
    {
        _Close();
        this.factory = factory;
        factorySystem = factory.factorySystem;
        this.inserterId = inserterId;
        _Open();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnRegEvent()
    {
        filterButton.onClick += OnFilterButtonClick;
        resetFilterButton.onClick += OnResetButton;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUnregEvent()
    {
        filterButton.onClick -= OnFilterButtonClick;
        resetFilterButton.onClick -= OnResetButton;
    }

    // Each frame the caption shows the filter item's name.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        int filter = factorySystem.inserterPool[inserterId].filter;
        ItemProto proto = filter > 0 ? LDB.items.Select(filter) : null;
        filterText.text = proto != null ? proto.name : "不过滤";
    }

    private void OnFilterButtonClick(int data) { OnSelectFilterClick(); }
    private void OnResetButton(int data) { OnResetFilterButtonClick(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectFilterClick()
    {
        if (UIItemPicker.isOpened)
        {
            UIItemPicker.Close();
            return;
        }
        UIItemPicker.Popup(new Vector2(-300f, 240f), OnFilterPicked);
    }

    private void OnFilterPicked(ItemProto proto)
    {
        if (proto != null) factorySystem.inserterPool[inserterId].filter = proto.ID;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnResetFilterButtonClick()
    {
        factorySystem.inserterPool[inserterId].filter = 0;
    }
}

public class UISplitterWindow : ManualBehaviour
{
    public int splitterId;
    public CargoTraffic traffic;
    public PlanetFactory factory;
    public Text titleText;
    private int pickSlot;

    protected override void _OnCreate()
    {
        titleText = UIRoot.NewChild<Text>(transform, "title-text");
    }

    // Host-facing: the player opens the window of a splitter.
    public void OpenFor(PlanetFactory factory, int splitterId)
    {
        _Close();
        this.factory = factory;
        traffic = factory.cargoTraffic;
        this.splitterId = splitterId;
        _Open();
    }

    protected override void _OnOpen()
    {
        titleText.text = "分流器";
    }

    // A click on a port's filter circle opens the item picker for that port (or closes an open one).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCircleFilterClick(int slot)
    {
        if (UIItemPicker.isOpened)
        {
            UIItemPicker.Close();
            return;
        }
        pickSlot = slot;
        UIItemPicker.Popup(new Vector2(-300f, 240f), OnFilterPicked);
    }

    private void OnFilterPicked(ItemProto proto)
    {
        traffic.SetSplitterFilter(splitterId, pickSlot, proto == null ? 0 : proto.ID);
    }
}

public class UIItemPicker : ManualBehaviour
{
    public static bool isOpened;
    public RectTransform pickerTrans;
    public Action<ItemProto> onReturn;

    protected override void _OnCreate()
    {
        pickerTrans = UIRoot.NewChild<Image>(transform, "picker").rectTransform;
        pickerTrans.sizeDelta = new Vector2(560f, 420f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void Popup(Vector2 pos, Action<ItemProto> onReturn)
    {
        UIItemPicker picker = UIRoot.instance == null ? null : UIRoot.instance.uiGame.itemPicker;
        if (picker == null) return;
        picker.onReturn = onReturn;
        picker.pickerTrans.anchoredPosition = pos;
        picker._Open();
        isOpened = true;
    }

    public static void Close()
    {
        UIItemPicker picker = UIRoot.instance == null ? null : UIRoot.instance.uiGame.itemPicker;
        if (picker != null) picker._Close();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnClose()
    {
        onReturn = null;
        isOpened = false;
    }

    // Host-facing: the player picks an item in the open picker; the callback runs, then the picker closes.
    public void Pick(int itemId)
    {
        if (!active) return;
        Action<ItemProto> callback = onReturn;
        if (callback != null) callback(LDB.items.Select(itemId));
        _Close();
    }
}

public class UIStorageWindow : ManualBehaviour
{
    public Text titleText;
    public UIStorageGrid storageUI;

    protected override void _OnCreate()
    {
        titleText = UIRoot.NewChild<Text>(transform, "title-text");
        storageUI = UIRoot.NewWindow<UIStorageGrid>(transform, "storage-grid");
    }

    // Host-facing: the player opens a storage box (factoryStorage.storagePool[storageId]).
    public void OpenFor(PlanetFactory factory, int storageId)
    {
        _Close();
        storageUI.storage = factory.factoryStorage.storagePool[storageId];
        _Open();
        storageUI._Open();
    }

    protected override void _OnOpen() { titleText.text = "储物仓"; }
    protected override void _OnClose() { storageUI._Close(); }
}

public class UIInventoryWindow : ManualBehaviour
{
    public Text titleText;

    protected override void _OnCreate()
    {
        titleText = UIRoot.NewChild<Text>(transform, "title-text");
    }
}

// The cell grid of a storage: one count text per cell, rows of colCount cells of 50 px.
public class UIStorageGrid : ManualBehaviour
{
    public static List<UIStorageGrid> openedStorages = new List<UIStorageGrid>();
    public StorageComponent storage;
    public RectTransform rectTrans;
    public int colCount = 10;
    public int rowCount;
    public Text prefabNumText;
    private Text[] numTexts = new Text[0];

    protected override void _OnCreate()
    {
        rectTrans = transform as RectTransform;
        prefabNumText = UIRoot.NewChild<Text>(transform, "num-text");
        prefabNumText.gameObject.SetActive(false);
    }

    // While open, the grid follows its storage's size and content notifications.
    protected override void _OnOpen()
    {
        openedStorages.Add(this);
        storage.onStorageSizeChange += OnStorageSizeChanged;
        storage.onStorageChange += OnStorageContentChanged;
        OnStorageSizeChanged();
        OnStorageContentChanged();
    }

    protected override void _OnClose()
    {
        storage.onStorageSizeChange -= OnStorageSizeChanged;
        storage.onStorageChange -= OnStorageContentChanged;
        openedStorages.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStorageSizeChanged()
    {
        int size = storage == null ? 0 : storage.size;
        rowCount = (size + colCount - 1) / colCount;
        for (int i = size; i < numTexts.Length; i++) UnityEngine.Object.Destroy(numTexts[i].gameObject);
        int old = numTexts.Length;
        Array.Resize(ref numTexts, size);
        for (int i = old; i < size; i++)
        {
            numTexts[i] = UnityEngine.Object.Instantiate(prefabNumText, rectTrans);
            numTexts[i].gameObject.SetActive(true);
            numTexts[i].rectTransform.anchoredPosition = new Vector2(i % colCount * 50f, -(i / colCount) * 50f);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStorageContentChanged()
    {
        if (storage == null) return;
        for (int i = 0; i < numTexts.Length && i < storage.grids.Length; i++)
            numTexts[i].text = storage.grids[i].count > 0 ? storage.grids[i].count.ToString() : string.Empty;
    }
}

// The icon and count of what the player holds in hand.
public class UIHandTip : ManualBehaviour
{
    public Image icon;
    public RectTransform rtrans;
    public Text tipText;

    protected override void _OnCreate()
    {
        rtrans = transform as RectTransform;
        icon = UIRoot.NewChild<Image>(transform, "icon");
        tipText = UIRoot.NewChild<Text>(transform, "tip-text");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void _OnUpdate()
    {
        Player player = GameMain.mainPlayer;
        bool holding = player != null && player.inhandItemId > 0 && player.inhandItemCount > 0;
        icon.enabled = holding;
        icon.gameObject.SetActive(holding);
        tipText.text = holding ? player.inhandItemCount.ToString() : string.Empty;
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static Camera main;

    // Host-facing: makes the game camera at a position looking along forward.
    public static Camera Create(Vector3 position, Quaternion rotation)
    {
        GameObject go = new GameObject("Main Camera");
        main = go.AddComponent<Camera>();
        instance = go.AddComponent<GameCamera>();
        go.transform.position = position;
        go.transform.rotation = rotation;
        return main;
    }
}
