// Sleep timer in the web player: a button, shown while something plays, that picks end of this
// episode/movie, a preset number of minutes, or off, and shows the active mode and the countdown.
(function () {
    'use strict';

    var state = null;
    var receivedAt = 0;
    var button = document.createElement('button');
    var menu = document.createElement('div');
    button.type = 'button';
    button.className = 'lightsOffTimerButton';
    button.style.cssText = 'position:fixed;right:1em;bottom:5em;z-index:1000;display:none';
    menu.className = 'lightsOffTimerMenu';
    menu.style.cssText = 'position:fixed;right:1em;bottom:7.5em;z-index:1000;display:none;padding:.5em;background:#202020;color:#fff';
    document.body.append(button, menu);

    function itemWord() {
        return state.itemType === 'Movie' ? 'movie' : 'episode';
    }

    function remaining() {
        var seconds = Math.max(0, state.remainingSeconds - Math.floor((Date.now() - receivedAt) / 1000));
        return Math.floor(seconds / 60) + ':' + String(seconds % 60).padStart(2, '0');
    }

    function render() {
        if (!state || state.itemType == null) {
            button.style.display = 'none';
            menu.style.display = 'none';
            return;
        }

        button.style.display = '';
        button.textContent = 'Sleep timer: ' + (state.mode === 'end' ? 'end of this ' + itemWord()
            : state.mode === 'minutes' ? (state.remainingSeconds == null ? state.minutes + ' min' : remaining())
            : 'off');
    }

    function show(newState) {
        state = newState;
        receivedAt = Date.now();
        render();
    }

    function poll() {
        if (window.ApiClient) {
            ApiClient.getJSON(ApiClient.getUrl('LightsOffTimer/State')).then(show, function () { show(null); });
        }
    }

    function choose(mode, minutes) {
        menu.style.display = 'none';
        ApiClient.ajax({
            type: 'POST',
            url: ApiClient.getUrl('LightsOffTimer/Set'),
            data: JSON.stringify({ mode: mode, minutes: minutes }),
            contentType: 'application/json',
            dataType: 'json'
        }).then(show, function (response) {
            Promise.resolve(response && response.text ? response.text() : String(response)).then(function (text) {
                button.textContent = 'Sleep timer: ' + text;
            });
        });
    }

    function entry(label, mode, minutes) {
        var item = document.createElement('button');
        item.type = 'button';
        item.style.display = 'block';
        item.textContent = label;
        item.addEventListener('click', function () { choose(mode, minutes); });
        return item;
    }

    button.addEventListener('click', function () {
        if (menu.style.display !== 'none') {
            menu.style.display = 'none';
            return;
        }

        var note = document.createElement('div');
        note.textContent = 'The lights go off ' + state.cooldownMinutes + ' min after playback stops.';
        menu.replaceChildren(entry('End of this ' + itemWord(), 'end'),
            ...state.presets.map(function (m) { return entry(m + ' min', 'minutes', m); }),
            entry('Off', 'off'), note);
        menu.style.display = '';
    });

    poll();
    setInterval(poll, 5000);
    setInterval(render, 1000);
})();
