FoxTrotDB = {
["reports"] = {
},
}
FoxTrotNotes = {
["id"] = "k2m7q9wd4xz8rb3n",
["batch"] = 1,
["saved"] = 1796664465,
["on"] = true,
["npc"] = {
[6510] = {
"Bloodpetal Flayer",
51,
51,
0,
4,
},
[6559] = {
"Glutinous Ooze",
53,
54,
0,
2,
},
},
["item"] = {
[11018] = { "Un'Goro Soil", 1, },
},
["obj"] = {
[123] = "Caf\195\169 Chest",
},
["sp"] = {
["c:6510"] = {
[1449] = { 568, 154, },
},
},
}
