/*
 * Lists six implement kinds as a plain enum, valued zero to five.
 */
namespace Solrenia.AlriRio;

internal enum FarmImplement { Plow, Sower, Combine, StoneRake, DirtRoad, StoneRoad }
