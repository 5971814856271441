namespace Solrenia.AlriRio;

// EarlyCropArt indexes its harvest colours by (int)kind, so the order matters.
internal enum EarlyCrop { Oats, Radish, Cabbage, Peas, Leek }
