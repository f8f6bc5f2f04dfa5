using FistVR;
using System.Linq;
using UnityEngine;

/// <summary>
/// A universal fix that automatically synchronizes and restores the base-gun shoulder stock
/// (FVRFireArm.HasActiveShoulderStock and StockPos) whenever an Attachable Stock is detached from a mount.
/// Just place this script on any attachable stock prefab or part in the Unity inspector!
/// </summary>
public class AttachableStockFix : MonoBehaviour
{
    [Tooltip("Manually assign the base stock position transform if it is not automatically detected from the firearm.")]
    public Transform OverrideBaseStockPos;

    [Tooltip("Forces the base firearm to register an active shoulder stock upon restoring.")]
    public bool OverrideHasActiveStock = true;

    private FVRFireArm m_firearm;
    private Transform m_savedBaseStockPos;
    private bool m_savedBaseHasStock;
    private bool m_hasInitializedBaseStock;

    public void Awake()
    {
        InitializeFirearm();
    }

    public void Update()
    {
        if (m_firearm == null)
        {
            InitializeFirearm();
            if (m_firearm == null) return;
        }

        // Initialize base state capture once when attached or loaded
        if (!m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }

        // With no stock at capture time and no override, nothing is ever restored.
        if (!m_savedBaseHasStock) return;

        // If another attachment has overwritten the stock state with its own (or incorrectly set to null/no active shoulder stock)
        if (!m_firearm.HasActiveShoulderStock || m_firearm.StockPos == null)
        {
            // Verify there is no other attachable stock mounted on the host firearm
            if (!HasMountedStockAttachment())
            {
                // Checked every frame, so a stock state cleared by a detaching attachment returns
                // on the next frame. A mounted stock's own state is left alone.
                m_firearm.StockPos = m_savedBaseStockPos;
                m_firearm.HasActiveShoulderStock = true;
            }
        }
    }

    private void InitializeFirearm()
    {
        // Checks this object, then its parents. Retried every Update until a firearm is found,
        // such as once the stock sits under a gun.
        m_firearm = GetComponent<FVRFireArm>();
        if (m_firearm == null)
        {
            m_firearm = GetComponentInParent<FVRFireArm>();
        }

        if (m_firearm != null && !m_hasInitializedBaseStock)
        {
            CaptureBaseStock();
        }
    }

    private void CaptureBaseStock()
    {
        if (m_firearm == null) return;
        // A mounted stock has already put its own state on the gun, so capture waits until it is off.
        if (HasMountedStockAttachment()) return;

        if (OverrideBaseStockPos != null)
        {
            m_savedBaseStockPos = OverrideBaseStockPos;
        }
        else
        {
            // Captured only once, with no stock mounted, so a mounted stock's own StockPos is never
            // taken for the gun's.
            m_savedBaseStockPos = m_firearm.StockPos;
        }

        // Capture stock state true if base firearm has active shoulder stock or a stock position override is defined/forced
        m_savedBaseHasStock = m_firearm.HasActiveShoulderStock || ((m_savedBaseStockPos != null) && OverrideHasActiveStock);
        m_hasInitializedBaseStock = true;
    }

    private bool HasMountedStockAttachment()
    {
        if (m_firearm == null) return false;

        // Includes inactive stocks; only those whose attachment reports a mount count.
        AttachableStock[] attachedStocks = m_firearm.GetComponentsInChildren<AttachableStock>(true);
        for (int i = 0; i < attachedStocks.Length; i++)
        {
            AttachableStock stock = attachedStocks[i];
            if (stock != null && stock.Attachment != null && stock.Attachment.curMount != null)
            {
                return true;
            }
        }
        return false;
    }
}
