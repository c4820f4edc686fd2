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

function api(type, path, data) {
    return ApiClient.ajax({
        type: type,
        url: ApiClient.getUrl(path),
        data: data === undefined ? undefined : JSON.stringify(data),
        contentType: 'application/json',
        dataType: 'json'
    });
}

function showSendResult(view, result) {
    view.querySelector('#snConsent').checked = result.AutoSendLogs;
    view.querySelector('#snSendResult').textContent = 'Status: ' + result.Status + ' · Automatic sending: ' +
        (result.AutoSendLogs ? 'on' : 'off') + ' · Last upload: ' +
        (result.LastLogUploadAt ? new Date(result.LastLogUploadAt).toLocaleString() : 'never');
}

async function loadTail(view) {
    const lines = view.querySelector('#snTail [name="Lines"]').value || 200;
    const tail = await api('GET', 'SecurityNotifications/License/Logs/Tail?Lines=' + encodeURIComponent(lines));
    view.querySelector('#snTailInfo').textContent = 'File: ' + tail.File + ' · the plugin\'s lines: ' + tail.TotalLines;
    view.querySelector('#snTailText').textContent = tail.Text;
}

function on(view, selector, event, action) {
    view.querySelector(selector).addEventListener(event, async e => {
        if (event === 'submit') e.preventDefault();
        try {
            await action(e.target);
        } catch (error) {
            await showError(error);
        }
    });
}

export default function (view) {
    on(view, '#snTail', 'submit', () => loadTail(view));
    on(view, '#snExport', 'submit', async form => {
        const full = form.querySelector('[name="Full"]').checked;
        const format = form.querySelector('[name="Format"]').value;
        const response = await ApiClient.ajax({
            type: 'GET',
            url: ApiClient.getUrl('SecurityNotifications/License/Logs/Export?Full=' + full + '&Format=' + format)
        });
        const name = /filename="?([^";]+)/.exec(response.headers.get('Content-Disposition') || '');
        const link = document.createElement('a');
        link.href = URL.createObjectURL(await response.blob());
        link.download = name ? name[1] : 'log.' + format;
        link.click();
        URL.revokeObjectURL(link.href);
    });
    on(view, '#snConsent', 'change', async box => {
        showSendResult(view, await api('POST', 'SecurityNotifications/License/Logs/Consent', { Enabled: box.checked }));
    });
    on(view, '#snSend', 'submit', async form => {
        Dashboard.showLoadingMsg();
        showSendResult(view, await api('POST', 'SecurityNotifications/License/Logs/Send', { Note: form.querySelector('[name="Note"]').value }));
        Dashboard.hideLoadingMsg();
    });

    view.addEventListener('viewshow', async () => {
        try {
            const s = await api('GET', 'SecurityNotifications/Status');
            view.querySelector('#snLicense').innerHTML = '<p>' + (s.Licensed ? 'Full use allowed.' : 'Full use not allowed.') +
                (s.LicenseReason ? ' ' + text(s.LicenseReason) : '') + '</p><p>Plugin version ' + text(s.Version) + '</p>';
            await loadTail(view);
        } catch (error) {
            await showError(error);
        }
    });
}
