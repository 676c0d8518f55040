return { hooks = { "OnSpawn" } }
