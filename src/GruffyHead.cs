using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using UnityEngine;

namespace GruffyAICompanion;

// A disposable death head for Gruffy. He has no body of his own, so when he triggers the extraction
// point, a body stands in: a copy of a player's death head prefab, spawned, teleported to the spot
// and triggered.
internal class GruffyHead
{
    // Heads this mod spawned, so they can be told apart from players' own.
    private static readonly HashSet<PlayerDeathHead> Heads = new();

    /// <summary>
    /// The set is static and shared by all instances. Entries are removed only by Destroy.
    /// </summary>
    internal static bool IsGruffyHead(PlayerDeathHead head) =>
        head != null && Heads.Contains(head);

    private Vector3 dropPosition;
    private bool placed;
    private bool remote;
    /// <summary>
    /// Written directly by reflection. If the field isn't found, the ?. at the call site skips the
    /// reset.
    /// </summary>
    private static readonly FieldInfo ViewIdField =
        typeof(PhotonView).GetField("viewIdField", BindingFlags.Instance | BindingFlags.NonPublic);

    private PhotonView view;
    internal PlayerDeathHead Head { get; private set; }
    internal PhysGrabObject Grab => Head != null ? Head.physGrabObject : null;
    internal bool Exists => Head != null;

    // Network ID of the head's own view (0 when it has none).
    internal int ViewId => view != null ? view.ViewID : 0;

    // Where the head is now - the drop spot until its body is there.
    internal Vector3 Position =>
        Grab != null && Grab.rb != null ? Grab.rb.worldCenterOfMass : dropPosition;

    // On the truck/in the zone - the extraction condition this body stands in for.
    internal bool InExtractionPoint
    {
        get
        {
            RoomVolumeCheck room = Head != null ? Head.roomVolumeCheck : null;
            // Reads false until Tick has placed the head, whatever the room check says. InTruck
            // follows the same rule.
            return placed && room != null && room.inExtractionPoint;
        }
    }

    internal bool InTruck
    {
        get
        {
            RoomVolumeCheck room = Head != null ? Head.roomVolumeCheck : null;
            return placed && room != null && room.inTruck;
        }
    }

    // Spawns a copy of `template`'s PlayerDeathHead at `position`; in multiplayer it gets its own
    // network ID.
    internal static GruffyHead Create(PlayerAvatar template, Vector3 position, out string error)
    {
        GruffyHead head = Clone(template, position, out error);
        if (head == null) return null;

        // Only the creating side allocates. Clients get that ID through CreateRemote. In single
        // player the ID stays 0.
        if (head.view != null && SemiFunc.IsMultiplayer()) PhotonNetwork.AllocateViewID(head.view);
        return head;
    }

    // A client's copy of the head, using the network ID the host allocated for it.
    internal static GruffyHead CreateRemote(PlayerAvatar template, Vector3 position, int viewId, out string error)
    {
        // Refuses an ID already in use, so two views never share one.
        if (PhotonView.Find(viewId) != null)
        {
            error = $"network ID {viewId} is already in use";
            return null;
        }

        GruffyHead head = Clone(template, position, out error);
        if (head == null) return null;
        head.remote = true;
        if (head.view != null) head.view.ViewID = viewId;
        return head;
    }

    // The actual copy-and-register that Create and CreateRemote share.
    private static GruffyHead Clone(PlayerAvatar template, Vector3 position, out string error)
    {
        error = null;
        PlayerDeathHead source = template != null ? template.playerDeathHead : null;
        if (source == null) { error = "no player death head to copy"; return null; }

        // Hold the copy under an inactive parent while configuring, so it wakes up only once it's set up.
        GameObject holder = new("GruffyHeadHolder");
        holder.SetActive(false);
        try
        {
            GameObject go = GameObject.Instantiate(source.gameObject, holder.transform);
            go.name = "Gruffy Death Head";
            PlayerDeathHead head = go.GetComponent<PlayerDeathHead>();
            if (head == null || go.GetComponent<PhysGrabObject>() == null)
            {
                GameObject.Destroy(go);
                error = "the death head copy is missing its scripts";
                return null;
            }

            // Cleared before the copy becomes active.
            head.playerAvatar = null; // belongs to no player
            Heads.Add(head);
            PhotonView view = go.GetComponent<PhotonView>();
            if (view != null)
            {
                // A fresh network identity: no scene id and no view id copied from the template.
                view.sceneViewId = 0;
                ViewIdField?.SetValue(view, 0);
            }

            // Unparenting is what makes the copy active, so the identity reset must come first.
            go.transform.SetParent(null, true);
            go.transform.position = position;
            go.SetActive(true);
            return new GruffyHead { Head = head, dropPosition = position, view = view };
        }
        catch (System.Exception e)
        {
            error = "couldn't copy the death head: " + e.Message;
            return null;
        }
        finally
        {
            // Runs on every path. After success the copy is already unparented. After an exception
            // it may still be under the holder and is destroyed with it.
            GameObject.Destroy(holder);
        }
    }

    // Called every fixed frame until the head has been placed: once it's set up, teleport it onto the
    // spot and trigger it.
    internal void Tick()
    {
        // Does nothing once placed. Until the head reports setup, it returns early every tick.
        if (placed || Head == null || Grab == null) return;

        // Keep the death point where Gruffy triggered.
        Head.triggeredPosition = dropPosition;
        Head.triggeredRotation = Quaternion.identity;

        if (remote)
        {
            // No setup wait and no teleport on this side.
            Head.Trigger(); // the host moves the head; only trigger it here
            placed = true;
            return;
        }

        if (!Head.setup) return;

        Grab.Teleport(dropPosition, Quaternion.identity);

        Head.Trigger();

        if (Grab.rb != null)
        {
            // A little pop, like the body has just hit the ground.
            Grab.rb.AddForce(Vector3.up * 2f + UnityEngine.Random.insideUnitSphere, ForceMode.Impulse);
        }

        placed = true;
    }

    internal void Destroy()
    {
        if (Head != null)
        {
            // Removed first, so IsGruffyHead stops matching at once. Unity's Destroy itself waits
            // until the end of the frame.
            Heads.Remove(Head);
            GameObject.Destroy(Head.gameObject);
        }

        Head = null;
    }
}
