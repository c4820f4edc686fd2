const pluginId = '92b46cfc-2dfc-422e-87d4-33b16965f7b2';
const severities = ['Info', 'Medium', 'High', 'Critical'];
const pageSize = 50;

function text(value) {
    const span = document.createElement('span');
    span.textContent = value == null ? '' : String(value);
    return span.innerHTML;
}

async function showError(error) {
    let message = error && error.message ? error.message : String(error);
    if (error && typeof error.text === 'function') {
        message = (await error.text()) || ('HTTP ' + error.status);
    }
    Dashboard.hideLoadingMsg();
    Dashboard.alert(message);
}

function api(type, path, data, dataType) {
    return ApiClient.ajax({
        type: type,
        url: ApiClient.getUrl(path),
        data: data === undefined ? undefined : JSON.stringify(data),
        contentType: 'application/json',
        dataType: dataType === undefined ? 'json' : dataType
    });
}

function query(form, extra) {
    const params = Object.assign({}, extra);
    new FormData(form).forEach((value, key) => { if (value !== '') params[key] = value; });
    return new URLSearchParams(params).toString();
}

async function download(path) {
    const response = await ApiClient.ajax({ type: 'GET', url: ApiClient.getUrl(path) });
    const name = /filename="?([^";]+)/.exec(response.headers.get('Content-Disposition') || '');
    const link = document.createElement('a');
    link.href = URL.createObjectURL(await response.blob());
    link.download = name ? name[1] : 'download';
    link.click();
    URL.revokeObjectURL(link.href);
}

function renderStatus(view, s) {
    const date = d => d ? new Date(d).toLocaleString() : '—';
    view.querySelector('#snStatus').innerHTML =
        '<p>Server: ' + text(s.Server) + ' · Version: ' + text(s.Version) + ' · Running: ' + (s.Running ? 'yes' : 'no') + '</p>' +
        '<p>License: ' + (s.Licensed ? 'full use allowed' : 'not allowed') + (s.LicenseReason ? ' — ' + text(s.LicenseReason) : '') + '</p>' +
        '<p>Channels: ' + s.Channels.map(c => text(c.Id) + ' ' + (c.Enabled ? 'on' : 'off')).join(', ') +
        ' · Registration e-mail: ' + text(s.RegistrationEmail) + '</p>' +
        '<p>Geolocation: ' + text(s.GeoSource || 'none') + ', build ' + date(s.GeoBuild) + (s.GeoError ? ', error: ' + text(s.GeoError) : '') + '</p>' +
        '<p>Tor exits: ' + s.TorExits + ' (' + date(s.TorUpdated) + ') · DROP networks: ' + s.DropNetworks + ' (' + date(s.DropUpdated) + ')</p>' +
        '<p>Alerts: ' + s.AlertsTotal + ' in all, ' + s.Alerts24h + ' in 24 hours, ' + s.Critical7d + ' critical in 7 days · Accounts tracked: ' + s.AccountsTracked + '</p>' +
        '<ul>' + s.Recent.map(a => '<li>' + date(a.At) + ' · ' + text(a.Severity) + ' · ' + text(a.Title) + '</li>').join('') + '</ul>';
    Object.keys(s.SecretsSet).forEach(name => {
        const mark = view.querySelector('[data-set="' + name + '"]');
        if (mark) mark.textContent = s.SecretsSet[name] ? 'set' : 'not set';
    });
}

async function loadStatus(view) {
    renderStatus(view, await api('GET', 'SecurityNotifications/Status'));
}

async function loadConfiguration(view) {
    const config = await ApiClient.getPluginConfiguration(pluginId);
    view.querySelectorAll('[data-key]').forEach(input => {
        const value = config[input.dataset.key];
        if (input.type === 'checkbox') input.checked = !!value;
        else input.value = value == null ? '' : value;
    });
    const rules = await api('GET', 'SecurityNotifications/Rules');
    const disabled = (config.DisabledRules || []).map(r => r.toLowerCase());
    view.querySelector('#snRules').innerHTML = rules.map(r =>
        '<label title="' + text(r.Description) + '"><input is="emby-checkbox" type="checkbox" data-rule="' + text(r.Id) + '"' +
        (disabled.includes(r.Id.toLowerCase()) ? '' : ' checked') + ' /> <span>' + text(r.Id) + ' ' + text(r.Name) +
        ' (' + text(r.Severity) + ') — ' + text(r.Description) + '</span></label><br />').join('');
    view.querySelector('#snRuleFilter').innerHTML = '<option value="">All</option>' +
        rules.map(r => '<option value="' + text(r.Id) + '">' + text(r.Id) + ' ' + text(r.Name) + '</option>').join('');
}

async function saveConfiguration(view) {
    const config = await ApiClient.getPluginConfiguration(pluginId);
    view.querySelectorAll('[data-key]').forEach(input => {
        const key = input.dataset.key;
        if (input.type === 'checkbox') config[key] = input.checked;
        else if (input.type === 'number') config[key] = parseInt(input.value, 10) || 0;
        else config[key] = input.value;
    });
    config.DisabledRules = Array.from(view.querySelectorAll('[data-rule]')).filter(c => !c.checked).map(c => c.dataset.rule);
    return ApiClient.updatePluginConfiguration(pluginId, config);
}

async function loadAlerts(view, offset) {
    view.dataset.offset = offset;
    const page = await api('GET', 'SecurityNotifications/Alerts?' + query(view.querySelector('#snFilter'), { Offset: offset, Limit: pageSize }));
    view.querySelector('#snAlerts').innerHTML = page.Items.map(a => '<tr><td>' + text(new Date(a.At).toLocaleString()) + '</td><td>' +
        text(a.Rule) + '</td><td>' + text(a.Severity) + '</td><td>' + text(a.Title) + (a.Count > 1 ? ' ×' + a.Count : '') + '</td><td>' +
        text(a.Detail) + '</td><td>' + text(a.Delivered.join(', ')) + '</td></tr>').join('');
    view.querySelector('#snPage').textContent = page.Total === 0 ? 'No alerts' :
        (offset + 1) + '–' + Math.min(offset + pageSize, page.Total) + ' of ' + page.Total;
    view.querySelector('#snPrev').disabled = offset === 0;
    view.querySelector('#snNext').disabled = offset + pageSize >= page.Total;
}

function on(view, selector, event, action) {
    view.querySelectorAll(selector).forEach(element => element.addEventListener(event, async e => {
        e.preventDefault();
        try {
            await action(element);
        } catch (error) {
            await showError(error);
        }
    }));
}

export default function (view) {
    view.querySelectorAll('.snSeverity').forEach(select => {
        select.innerHTML = severities.map(s => '<option value="' + s + '">' + s + '</option>').join('');
    });

    on(view, '#snForm', 'submit', async () => {
        Dashboard.showLoadingMsg();
        Dashboard.processPluginConfigurationUpdateResult(await saveConfiguration(view));
        await loadStatus(view);
    });
    on(view, '#snSecrets', 'submit', async form => {
        const body = {};
        form.querySelectorAll('[data-secret]').forEach(input => { if (input.value) body[input.dataset.secret] = input.value; });
        renderStatus(view, await api('POST', 'SecurityNotifications/Secrets', body));
        form.reset();
        Dashboard.alert('Secrets saved.');
    });
    on(view, '[data-channel]', 'click', async button => {
        const result = await api('POST', 'SecurityNotifications/Test', { Channel: button.dataset.channel });
        Dashboard.alert(result.Ok ? 'Test sent on ' + button.dataset.channel + '.' : 'Not sent: ' + result.Error);
    });
    on(view, '#snChats', 'click', async () => {
        const chats = await api('POST', 'SecurityNotifications/Telegram/Chats', {});
        const list = view.querySelector('#snChatList');
        list.innerHTML = chats.length === 0 ? '<p>No chats found: send the bot a message first.</p>' :
            chats.map(c => '<button is="emby-button" type="button" data-chat="' + text(c.Id) + '">' + text(c.Name) + ' (' + text(c.Id) + ')</button>').join(' ');
        list.querySelectorAll('[data-chat]').forEach(b => b.addEventListener('click', () => {
            view.querySelector('[data-key="TelegramChatId"]').value = b.dataset.chat;
        }));
    });
    on(view, '#snRefresh', 'click', async () => {
        Dashboard.showLoadingMsg();
        renderStatus(view, await api('POST', 'SecurityNotifications/Refresh', {}));
        Dashboard.hideLoadingMsg();
    });
    on(view, '#snFilter', 'submit', () => loadAlerts(view, 0));
    on(view, '#snPrev', 'click', () => loadAlerts(view, Math.max(0, Number(view.dataset.offset) - pageSize)));
    on(view, '#snNext', 'click', () => loadAlerts(view, Number(view.dataset.offset) + pageSize));
    on(view, '#snCsv', 'click', () => download('SecurityNotifications/Alerts/Csv?' + query(view.querySelector('#snFilter'))));
    on(view, '#snClear', 'click', async () => {
        if (!window.confirm('Clear the whole alert history?')) return;
        await api('DELETE', 'SecurityNotifications/Alerts', undefined, null);
        await loadAlerts(view, 0);
        await loadStatus(view);
    });

    view.addEventListener('viewshow', async () => {
        Dashboard.showLoadingMsg();
        try {
            await loadConfiguration(view);
            view.querySelector('#snFilter [name="MinSeverity"]').value = 'Info';
            await loadStatus(view);
            await loadAlerts(view, 0);
            Dashboard.hideLoadingMsg();
        } catch (error) {
            await showError(error);
        }
    });
}
