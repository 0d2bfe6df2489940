namespace FoxTrotHelper;

// One account's line in the main window: its label, its status text, and
// whether all is well with it.
sealed record AccountLine(string Label, string Text, bool Good);
