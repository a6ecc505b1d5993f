/*
 * Lists the composition guide choices: none, grid or corners.
 */
namespace BetterPictureAddon;

public enum CompositionGuide { None, Grid, Corners }
