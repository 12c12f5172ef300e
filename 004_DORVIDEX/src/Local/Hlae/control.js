// dorviDex camera control for HLAE: proves the app's secret, then runs the commands the app sends
// and confirms each one. The radar part above runs the script jobs every frame.
{
	const address = 'ws://127.0.0.1:__DORVIDEX_PORT__/hlae/control';
	const secret = '__DORVIDEX_CONTROL_SECRET__';
	let running = false;

	const handle = (message) => {
		switch (message.type) {
			case 'exec':
				mirv.exec(message.command);
				return true;
			case 'observe':
				// The account id is the SteamID64 without the individual-account base.
				mirv.exec('spec_mode 4; spec_player_by_accountid ' + (BigInt(message.steamId) - 76561197960265728n));
				return true;
			default:
				// Outline colours and anything newer are not supported by this script.
				return false;
		}
	};

	const run = async () => {
		running = true;
		try {
			const socket = await mirv.connect_async(address);
			socket.out.send(JSON.stringify({ type: 'hello', secret, observe: true }));
			for (let text; (text = await socket.in.next()) !== null;) {
				const message = JSON.parse(text);
				let ok = false;
				try { ok = handle(message); } catch (error) { mirv.warning('dorviDex control: ' + error + '\n'); }
				socket.out.send(JSON.stringify({ type: 'done', id: message.id, ok }));
			}
		} catch (error) {
			mirv.warning('dorviDex control: ' + error + '\n');
		}
		running = false;
	};

	// Connects from the frame hook and retries every five seconds while the app is not reachable.
	let retryAt = 0;
	const previous = mirv.onClientFrameStageNotify;
	mirv.onClientFrameStageNotify = (e) => {
		if (previous) previous(e);
		if (!running && Date.now() >= retryAt) { retryAt = Date.now() + 5000; run(); }
	};
}
