// Stand-in for the game's towed cart, written from the mod's calls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Imitates the game's cart. It hitches to whoever uses it, turns its container's cargo weight into
/// body mass and shows load models by fill percentage. On the owner's physics step it is set
/// straight behind the puller on the ground, where the game pulls its cart through a physics joint.
/// </summary>
public class Vagon : MonoBehaviour, Interactable
{
    [Serializable]
    public class LoadData
    {
        public GameObject m_gameobject;
        public float m_minPercentage;
    }

    public string m_name = "Wagon";
    public Transform m_attachPoint;
    public Container m_container;
    public List<LoadData> m_loadVis = new();
    public float m_baseMass = 20f;
    public float m_itemWeightMassFactor = 1f;
    public float m_towGap = 0.4f;
    public Rigidbody m_body;
    public ZNetView m_nview;
    public GameObject m_attachedObject;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_body = GetComponent<Rigidbody>();
    }

    public bool Interact(Humanoid character, bool hold, bool alt)
    {
        if (hold || character == null) return false;
        if (IsAttached(character)) Detach();
        else AttachTo(character.gameObject);
        return true;
    }

    public void AttachTo(GameObject go)
    {
        if (IsAttached()) Detach();
        m_attachedObject = go;
        if (m_nview.Valid()) m_nview.GetZDO().SetOwner(ZDOMan.GetSessionID());
    }

    public void Detach() => m_attachedObject = null;
    public bool IsAttached(Character character) => character != null && m_attachedObject == character.gameObject;
    public bool IsAttached() => m_attachedObject != null;
    public string GetHoverText() => m_name + "\n[$KEY_Use] " + (IsAttached() ? "Detach" : "Attach");

    public void SetMass(float mass)
    {
        if (m_body != null) m_body.mass = mass;
    }

    // Shows the load, weighs the cargo and, when hitched, follows the puller over the ground.
    public void FixedUpdate()
    {
        if (!m_nview.Valid()) return;
        if (m_container != null && m_container.GetInventory() != null)
        {
            Inventory cargo = m_container.GetInventory();
            float used = 100f * cargo.NrOfItems() / Mathf.Max(1, cargo.GetWidth() * cargo.GetHeight());
            foreach (LoadData load in m_loadVis)
                if (load.m_gameobject != null) load.m_gameobject.SetActive(used >= load.m_minPercentage);
            SetMass(m_baseMass + cargo.GetTotalWeight() * m_itemWeightMassFactor);
        }
        if (m_attachedObject == null)
        {
            if (!ReferenceEquals(m_attachedObject, null)) Detach();
            return;
        }
        if (!m_nview.IsOwner() || m_attachPoint == null) return;
        Vector3 puller = m_attachedObject.transform.position;
        Vector3 toward = Vector3.ProjectOnPlane(puller - transform.position, Vector3.up);
        if (toward.sqrMagnitude < 0.0001f) return;
        Quaternion rotation = Quaternion.LookRotation(toward);
        Vector3 hitch = rotation * Vector3.Scale(m_attachPoint.localPosition, transform.localScale);
        Vector3 next = puller - toward.normalized * m_towGap - Vector3.ProjectOnPlane(hitch, Vector3.up);
        next.y = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(next, out float ground) ? ground : transform.position.y;
        if (m_body != null && Time.fixedDeltaTime > 0f) m_body.linearVelocity = (next - transform.position) / Time.fixedDeltaTime;
        transform.position = next;
        transform.rotation = rotation;
    }
}
