/*
 * Stands in for the game's building part of Player (the game can't be had here): build mode, the
 * selected piece and the placement ghost, set by the game (here by its caller) as the player builds.
 */
using UnityEngine;

public partial class Player
{
    public bool m_buildMode;
    public Piece m_selectedPiece;
    // moved by the game to where the selected piece would be placed
    public GameObject m_placementGhost;

    public bool InPlaceMode() => m_buildMode && m_selectedPiece != null;

    public Piece GetSelectedPiece() => m_selectedPiece;
}
