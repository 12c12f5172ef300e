// dorviDex radar feed for HLAE (mirv-script, CS2). Sends one RadarInput frame about ten times a
// second to ws://127.0.0.1:__DORVIDEX_PORT__/hlae/radar and runs the script jobs every frame.
{
	const address = 'ws://127.0.0.1:__DORVIDEX_PORT__/hlae/radar';
	const epoch = Math.floor(Date.now() / 1000);
	let out = null, connecting = false, sequence = 0, sentAt = 0;

	const connect = async () => {
		connecting = true;
		try {
			const socket = await mirv.connect_async(address);
			out = socket.out;
			// Server messages (economy resync requests) need an economy feed; this feed has none.
			while ((await socket.in.next()) !== null) { }
		} catch (error) {
			mirv.warning('dorviDex radar: ' + error + '\n');
		}
		out = null;
		connecting = false;
	};

	const vector = (v) => ({ x: v[0], y: v[1], z: v[2] });
	const forward = (angles) => {
		const pitch = angles[0] * Math.PI / 180, yaw = angles[1] * Math.PI / 180;
		return { x: Math.cos(pitch) * Math.cos(yaw), y: Math.cos(pitch) * Math.sin(yaw), z: -Math.sin(pitch) };
	};

	const players = () => {
		const result = [];
		for (let index = 1; index <= 64; index++) {
			const controller = mirv.getEntityFromIndex(index);
			if (controller === null || !controller.isPlayerController()) continue;
			const pawn = mirv.getEntityFromIndex(mirv.getHandleEntryIndex(controller.getPlayerPawnHandle()));
			const steamId = String(controller.getSteamId());
			if (pawn === null || steamId === '0' || pawn.getHealth() <= 0) continue;
			result.push({
				steamId,
				pawnHandle: controller.getPlayerPawnHandle() >>> 0,
				position: vector(pawn.getOrigin()),
				forward: forward(pawn.getRenderEyeAngles()),
				health: Math.min(100, pawn.getHealth())
			});
		}
		return result;
	};

	mirv.onClientFrameStageNotify = (e) => {
		if (e.curStage !== 0 || !e.isBefore) return;
		mirv.run_jobs();
		if (out === null) { if (!connecting) connect(); return; }
		const now = Date.now();
		if (now - sentAt < 100) return;
		sentAt = now;
		out.send(JSON.stringify({ epoch, sequence: sequence++, gameTimeSeconds: mirv.getCurTime(), map: null, players: players() }));
	};
}
