import { connectLegacy } from './sdk/dorvidex-hud.js';

const bar = document.getElementById('bar'), players = document.getElementById('players');
const cell = text => Object.assign(document.createElement('span'), { textContent: text });

connectLegacy({
  state({ game }) {
    if (!game) return;
    const seconds = Math.ceil(game.countdown?.seconds_remaining ?? 0);
    bar.replaceChildren(cell(game.map), cell(`Round ${game.roundNumber ?? '-'}`),
      cell(`${game.ct.name} ${game.ct.score ?? 0} : ${game.t.score ?? 0} ${game.t.name}`),
      cell(`${Math.floor(seconds / 60)}:${String(seconds % 60).padStart(2, '0')}`));
    players.replaceChildren(...game.players.map(player => cell(`${player.name} ${player.health ?? '-'} HP`)));
  },
  status(text) { if (text !== 'connected') bar.textContent = text; }
});
