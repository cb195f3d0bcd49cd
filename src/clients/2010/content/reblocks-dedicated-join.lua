-- Multiplayer bootstrap. The launcher starts the 2010 client with a -script argument that runs
-- dofile('rbxasset://reblocks-dedicated-join.lua') and then reblocksJoin(port, gameId, username);
-- port is the local end of the launcher's DedicatedConnection, which relays to the game server.
function reblocksJoin(port, gameId, username)
	game:SetPlaceID(gameId, false)
	local player = game:GetService("Players"):CreateLocalPlayer(0)
	player.Name = username
	game:GetService("NetworkClient"):Connect("127.0.0.1", port, 0, 20)
end
