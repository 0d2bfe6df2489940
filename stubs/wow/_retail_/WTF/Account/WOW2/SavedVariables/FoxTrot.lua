FoxTrotNotes = {
["id"] = "p5t8v2nc6yj4hs1e",
["batch"] = 2,
["saved"] = 1796660000,
["on"] = false,
}
