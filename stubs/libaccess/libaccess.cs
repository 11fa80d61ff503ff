// Stand-in for the runtime library libaccess.dll, which End() copies beside a compiled script.
// Nothing in the project loads it, so this class library holds no types.
