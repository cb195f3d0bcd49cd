-- Solo bootstrap. The launcher starts the 2010 client with a -script argument that runs
-- dofile('rbxasset://reblocks-solo.lua') and then reblocksStart(...) with the session's values.
-- colors holds decimal RGB integers under head, torso, leftArm, rightArm, leftLeg and rightLeg;
-- hats holds {key, mount} pairs whose meshes are under Lighting.ReBlocksHatMeshes.
local bodyColorProperties = {
	head = "HeadColor", torso = "TorsoColor", leftArm = "LeftArmColor",
	rightArm = "RightArmColor", leftLeg = "LeftLegColor", rightLeg = "RightLegColor",
}

function reblocksStart(username, verified, admin, hats, legacy, colors)
	local player = game:GetService("Players"):CreateLocalPlayer(0)
	player.Name = username
	for name, value in pairs({verified = verified, admin = admin, legacy = legacy}) do
		local flag = Instance.new("BoolValue")
		flag.Name = name
		flag.Value = value
		flag.Parent = player
	end
	player:LoadCharacter()
	local character = player.Character

	local bodyColors = Instance.new("BodyColors")
	for part, rgb in pairs(colors) do
		bodyColors[bodyColorProperties[part]] = BrickColor.new(Color3.new(
			math.floor(rgb / 65536) / 255, math.floor(rgb / 256) % 256 / 255, rgb % 256 / 255))
	end
	bodyColors.Parent = character

	local meshes = game:GetService("Lighting"):FindFirstChild("ReBlocksHatMeshes")
	for _, hat in ipairs(hats) do
		local mesh = meshes and meshes:FindFirstChild(hat[1])
		local mount = character:FindFirstChild(hat[2] == "torso" and "Torso" or "Head")
		if mesh and mount then
			local model = Instance.new("Model")
			model.Name = hat[1]
			local handle = Instance.new("Part")
			handle.Name = "Handle"
			handle.CanCollide = false
			handle.Size = Vector3.new(1, 1, 1)
			mesh:Clone().Parent = handle
			handle.Parent = model
			local weld = Instance.new("Weld")
			weld.Part0 = mount
			weld.Part1 = handle
			weld.C0 = CFrame.new(0, mount.Size.Y / 2, 0)
			weld.Parent = handle
			model.Parent = character
		end
	end
end
