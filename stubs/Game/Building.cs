/*
 * Stands in for the game's building types (the game can't be had here): Piece with its
 * requirements, Hud with the build menu's hovered piece, and CircleProjector, which keeps
 * m_nrOfSegments copies of its prefab evenly on a circle of m_radius around itself on the ground.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount;
    }

    public string m_name;
    public Requirement[] m_resources = new Requirement[0];
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    // the build menu entry under the pointer (no menu here: set by reflection)
    private Piece m_hoveredPiece;

    private void Awake() => instance = this;
}

public class CircleProjector : MonoBehaviour
{
    public float m_radius = 5f;
    public int m_nrOfSegments = 20;
    public GameObject m_prefab;
    // non-public, so a copy of the projector starts with no segments of its own
    private List<GameObject> m_segments = new List<GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        m_segments.RemoveAll(segment => segment == null);
        while (m_segments.Count > m_nrOfSegments)
        {
            Destroy(m_segments[m_segments.Count - 1]);
            m_segments.RemoveAt(m_segments.Count - 1);
        }
        while (m_segments.Count < m_nrOfSegments)
        {
            var segment = Instantiate(m_prefab, transform);
            segment.SetActive(true); // the prefab may be kept inactive
            m_segments.Add(segment);
        }
        // flat ground: the projector's own height
        var center = transform.position;
        for (var i = 0; i < m_segments.Count; i++)
        {
            var angle = i * 2f * Mathf.PI / m_segments.Count;
            m_segments[i].transform.position = new Vector3(center.x + Mathf.Cos(angle) * m_radius, center.y, center.z + Mathf.Sin(angle) * m_radius);
        }
    }
}
