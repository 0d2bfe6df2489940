namespace FoxTrotHelper;

/// <summary>One live-screen find: a readable row (a mob, an item, a price, a gold total, a vendor, a taxi node).</summary>
sealed record LiveFind(string Kind, string Key, string Name, long? Value, string Zone);
