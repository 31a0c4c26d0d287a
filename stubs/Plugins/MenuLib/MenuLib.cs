// Stand-in for the MenuLib plug-in, as src/Menu/REPOUIMenuLibHooks.cs looks for it: only an assembly
// named MenuLib, loaded before the mod starts. The mod reaches none of its types, so it holds none.
