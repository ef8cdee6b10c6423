/* Stand-in for the game's characters: stamina and extra stamina, statuses (Hunger, Petrify, ...)
 * and afflictions that tick each frame and expire, climbing that drains stamina until the game
 * stops it, falling under gravity onto Terrain and Map ground, hanging on climb handles, item
 * slots, and the interaction that asks DoInteractableRaycasts what the player looks at. */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;

/// <summary>A scout, played here or by someone else, or a bot.</summary>
public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static readonly List<Character> AllCharacters = new List<Character>();
    const float ClimbCost = 0.05f, Gravity = 9.81f;

    public string characterName;
    public bool isBot;
    public CharacterData data;
    public CharacterRefs refs;
    public CharacterInput input = new CharacterInput();
    public Player player = new Player();
    public Vector3 velocity;

    public bool IsLocal => this == localCharacter;
    public bool infiniteStam => refs.afflictions.HasAfflictionType(Affliction.AfflictionType.InfiniteStamina, out _);
    /// <summary>The middle of the body, a metre above the feet.</summary>
    public Vector3 Center => transform.position + Vector3.up;

    /// <summary>Makes a character with its view, collider and interaction at a place.</summary>
    public static Character Spawn(string name, Vector3 position, bool bot = false)
    {
        var go = new GameObject(name);
        go.transform.position = position;
        var view = go.AddComponent<PhotonView>();
        view.ViewID = PhotonNetwork.AllocateViewID(PhotonNetwork.LocalPlayer.ActorNumber);
        var box = go.AddComponent<BoxCollider>();
        box.center = new Vector3(0, 0.9f, 0);
        box.size = new Vector3(0.8f, 1.8f, 0.8f);
        var c = go.AddComponent<Character>();
        c.characterName = name;
        c.isBot = bot;
        c.data = new CharacterData(c);
        c.refs = new CharacterRefs { view = view, afflictions = new CharacterAfflictions(c), climbing = new CharacterClimbing(c) };
        go.AddComponent<CharacterInteractible>().character = c;
        AllCharacters.Add(c);
        return c;
    }

    public void AddStamina(float amount) => data.currentStamina = Mathf.Clamp(data.currentStamina + amount, 0f, 1f);
    public void SetExtraStamina(float amount) => data.extraStamina = Mathf.Clamp(amount, 0f, 1f);
    public void AddExtraStamina(float amount) => SetExtraStamina(data.extraStamina + amount);

    /// <summary>Puts an item in the first free slot and in the hand.</summary>
    public Item GiveItem(Item prefab)
    {
        ItemSlot slot = player.itemSlots.FirstOrDefault(s => s.IsEmpty());
        if (slot == null) return null;
        slot.prefab = prefab;
        if (data.currentItem) Destroy(data.currentItem.gameObject);
        Item held = Instantiate(prefab, transform);
        held.slot = slot;
        held.holderCharacter = held.trueHolderCharacter = this;
        return data.currentItem = held;
    }

    /// <summary>Knocks the character off whatever it holds; it falls from here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Fall()
    {
        data.isClimbing = data.isRopeClimbing = data.isGrounded = false;
        if (data.currentClimbHandle) data.currentClimbHandle.Release();
        data.sinceGrounded = 0f;
    }

    /// <summary>Moves the body toward a point, faster with more force.</summary>
    void DragTowards(Vector3 target, float force)
    {
        transform.position = Vector3.MoveTowards(Center, target, force * 0.1f * Time.deltaTime) - Vector3.up;
    }

    /// <summary>Caps the speed of a fall.</summary>
    void LimitFalling()
    {
        if (velocity.y < -2f) velocity.y = -2f;
    }

    void Update()
    {
        float dt = Time.deltaTime;
        refs.afflictions.Tick(dt);
        if (data.dead) return;
        if (input.jumpWasPressed) Jump();
        ClimbHandle handle = data.currentClimbHandle;
        if (handle)
        {
            transform.position = handle.transform.position + Vector3.down;
            velocity = Vector3.zero;
            return;
        }
        if (data.isClimbingAnything)
        {
            velocity = Vector3.zero;
            if (infiniteStam) return;
            AddStamina(-ClimbCost * dt);
            if (data.currentStamina <= 0f) refs.climbing.StopClimbingRpc();
            return;
        }
        bool hasGround = Physics.Raycast(transform.position + Vector3.up * 0.5f, Vector3.down, out RaycastHit g, 500f, LayerMask.GetMask("Terrain", "Map"));
        float ground = hasGround ? g.point.y : float.NegativeInfinity;
        velocity.y -= Gravity * dt;
        Vector3 p = transform.position + velocity * dt;
        data.isGrounded = velocity.y <= 0 && p.y <= ground + 0.05f;
        if (data.isGrounded) { p.y = ground; velocity = Vector3.zero; data.sinceGrounded = 0f; }
        else data.sinceGrounded += dt;
        transform.position = p;
    }

    void Jump()
    {
        if (data.currentClimbHandle) data.currentClimbHandle.Release();
        else if (data.isClimbingAnything) refs.climbing.StopClimbingRpc();
        else if (data.isGrounded) { velocity.y = 4f; data.isGrounded = false; }
    }
}

/// <summary>A character's state.</summary>
public class CharacterData
{
    readonly Character _character;
    public CharacterData(Character c) => _character = c;
    public float currentStamina = 1f, extraStamina, sinceGrounded;
    public bool dead, passedOut, fullyPassedOut, isClimbing, isRopeClimbing, isGrounded = true;
    public int climbingSpikeCount;
    public Vector3 climbNormal = new Vector3(0, 0, -1), lookDirection = Vector3.forward;
    public ClimbHandle currentClimbHandle;
    public Item currentItem;
    public bool isClimbingAnything => isClimbing || isRopeClimbing;
    /// <summary>Petrify in 0..100: the Petrify status times 100.</summary>
    public float petrifyAmount => _character.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Petrify) * 100f;
    public void SetPetrify(float amount) => _character.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Petrify, amount / 100f);
}

/// <summary>A character's parts.</summary>
public class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
    public CharacterClimbing climbing;
}

/// <summary>What the player pressed this frame; the host sets it before a frame.</summary>
public class CharacterInput
{
    public bool jumpWasPressed, useSecondaryWasPressed, useSecondaryIsPressed;
}

/// <summary>A player's pockets.</summary>
public class Player
{
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
}

/// <summary>One pocket: the kind of item in it.</summary>
public class ItemSlot
{
    public Item prefab;
    public bool IsEmpty() => prefab == null;
}

/// <summary>Statuses (0..1 each) and timed afflictions of one character.</summary>
public class CharacterAfflictions
{
    public enum STATUSTYPE { Injury, Hunger, Poison, Petrify }
    readonly Character _character;
    readonly float[] _status = new float[4];
    public readonly List<Affliction> afflictionList = new List<Affliction>();
    public CharacterAfflictions(Character c) => _character = c;

    public float GetCurrentStatus(STATUSTYPE t) => _status[(int)t];
    public void SetStatus(STATUSTYPE t, float value) => _status[(int)t] = Mathf.Clamp01(value);
    public void AddStatus(STATUSTYPE t, float amount, bool snapToFull = false, bool playEffects = true,
        bool singleApplicationOnly = false, bool fromRPC = false, bool notify = false) => SetStatus(t, _status[(int)t] + amount);
    public void SubtractStatus(STATUSTYPE t, float amount) => SetStatus(t, _status[(int)t] - amount);

    public bool HasAfflictionType(Affliction.AfflictionType t, out Affliction found)
    {
        found = afflictionList.FirstOrDefault(a => a.GetAfflictionType() == t);
        return found != null;
    }

    public void AddAffliction(Affliction a, bool fromRPC = false)
    {
        a.character = _character;
        afflictionList.Add(a);
    }

    /// <summary>Ages every affliction, runs its effect and drops the expired ones.</summary>
    internal void Tick(float dt)
    {
        foreach (Affliction a in afflictionList.ToList())
        {
            a.timeElapsed += dt;
            a.UpdateEffectNetworked();
            if (a.timeElapsed >= a.totalTime) afflictionList.Remove(a);
        }
    }
}

/// <summary>Climbing: the game stops a climb through StopClimbingRpc.</summary>
public class CharacterClimbing
{
    readonly Character character;
    public CharacterClimbing(Character c) => character = c;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopClimbingRpc() => character.data.isClimbing = character.data.isRopeClimbing = false;
}

/// <summary>Something the player can interact with.</summary>
public interface IInteractible
{
    void Interact(Character interactor);
}

/// <summary>Another character, as something to interact with: feeds it the held item meant for friends.</summary>
public class CharacterInteractible : MonoBehaviour, IInteractible
{
    public Character character;
    public void Interact(Character interactor)
    {
        Item held = interactor.data.currentItem;
        if (held && held.canUseOnFriend) held.Feed(character);
    }
}

/// <summary>The local player's interaction: what the view ray hits, then interacting with it.</summary>
public class Interaction
{
    public static Interaction instance { get; } = new Interaction();

    /// <summary>Interacts with what the local character looks at.</summary>
    public void Interact()
    {
        DoInteractableRaycasts(out IInteractible target);
        if (target != null && Character.localCharacter) target.Interact(Character.localCharacter);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoInteractableRaycasts(out IInteractible interactableResult)
    {
        interactableResult = null;
        Character c = Character.localCharacter;
        if (c && Physics.Raycast(c.Center, c.data.lookDirection, out RaycastHit hit, 4f))
            interactableResult = hit.collider.GetComponentInParent<IInteractible>();
    }
}

/// <summary>A grip on a wall that one character can hang on.</summary>
public class ClimbHandle : MonoBehaviour, IInteractible
{
    PhotonView view;
    public Character hanger;

    public void Interact(Character interactor) => view.RPC("RPCA_Hang", RpcTarget.All, interactor.refs.view);

    public void RPCA_Hang(PhotonView who)
    {
        var c = who.GetComponent<Character>();
        if (hanger || !c) return;
        hanger = c;
        c.data.currentClimbHandle = this;
        c.data.isClimbing = c.data.isGrounded = false;
    }

    /// <summary>Lets the hanger go.</summary>
    internal void Release()
    {
        if (hanger) hanger.data.currentClimbHandle = null;
        hanger = null;
    }

    void Break() => Release();
}
