// The asset list: one row per host of the service, with the selected host's actions.
function ASSETLIST(target, name) {
    this.target = target;
    this.name = name;
    this.page = 1;
    this.perPage = 10;
}

ASSETLIST.prototype.columns = [
    { title: 'IP', key: 'IP' }, { title: 'Hostname', key: 'HOSTNAME' }, { title: 'Status', key: 'STATUS' },
    { title: 'Health', key: 'HEALTH' }, { title: 'Message', key: 'MESSAGE' }, { title: 'SKU', key: 'SKU' },
    { title: 'Product Keys', key: 'PKs' }, { title: 'UID', key: 'UID' }, { title: 'Intrusion', key: 'INTRUSION' }
];

ASSETLIST.prototype.find = function (selector) {
    return $('#' + this.target).find(selector);
};

ASSETLIST.prototype.row = function (ip) {
    return this.find('tr.table-row').filter(function () { return $(this).attr('data-key') === ip; });
};

ASSETLIST.prototype.selectedIP = function () {
    var row = this.find('tr.table-row.info');
    return row.length ? row.attr('data-key') : '';
};

ASSETLIST.prototype.render = function () {
    var self = this;
    var html = '<div class="assetlist-toolbar form-inline">' +
        '<button class="btn btn-primary btn-sm act-discovery">Discovery</button>' +
        '<button class="btn btn-default btn-sm act-remove">Remove</button>' +
        '<button class="btn btn-default btn-sm act-fanmodes">Fan Mode</button>' +
        '<select class="form-control input-sm act-fanmode"></select>' +
        '<button class="btn btn-default btn-sm act-uid" data-led="Lit">UID On</button>' +
        '<button class="btn btn-default btn-sm act-uid" data-led="Off">UID Off</button>' +
        '<button class="btn btn-default btn-sm act-intrusion">Intrusion Reset</button>' +
        '<button class="btn btn-default btn-sm act-coldreset">BMC Cold Reset</button>' +
        '<button class="btn btn-default btn-sm act-deep">Re-discover</button>' +
        '<button class="btn btn-default btn-sm act-web">BMC Web</button>' +
        '<button class="btn btn-default btn-sm act-minimize">_</button>' +
        '<button class="btn btn-link btn-sm act-debug">Debug</button>' +
        '</div><div class="assetlist-body"><table class="table table-condensed table-hover table-bordered"><thead><tr>';
    for (var i = 0; i < this.columns.length; i++) {
        html += '<th>' + this.columns[i].title + '</th>';
    }
    html += '</tr></thead><tbody></tbody></table><div class="assetlist-pager"></div></div>';
    $('#' + this.target).html(html);

    this.find('.act-discovery').click(function () { fnDiscoveryPage(); return false; });
    this.find('.act-remove').click(function () { return fnRemoveHosts(); });
    this.find('.act-debug').click(function () { callCS('onToggleDebugView', {}); return false; });
    this.find('.act-minimize').click(function () { self.toggleMinimize(); return false; });
    this.find('.act-fanmodes').click(function () {
        var ip = self.selectedIP();
        if (ip === '') { return false; }
        var fanMode = callCSJson('fetchFanModeOptions', { 'ip': ip });
        var select = self.find('.act-fanmode').empty();
        for (var j = 0; fanMode && j < fanMode.options.length; j++) {
            select.append($('<option></option>').val(fanMode.options[j]).text(fanMode.options[j]));
        }
        if (fanMode) { select.val(fanMode.mode); }
        return false;
    });
    this.find('.act-fanmode').change(function () {
        var ip = self.selectedIP();
        if (ip !== '') { callCS('setFanMode', { 'ip': ip, 'Mode': $(this).val() }); }
    });
    this.find('.act-uid').click(function () {
        var ip = self.selectedIP();
        if (ip !== '') { callCS('uidLocate', { 'ip': ip, 'IndicatorLED': $(this).data('led') }); }
        return false;
    });
    var actions = { '.act-intrusion': 'intrusionReset', '.act-coldreset': 'bmcColdReset', '.act-deep': 'deep', '.act-web': 'resolveIP' };
    $.each(actions, function (selector, func) {
        self.find(selector).click(function () {
            var ip = self.selectedIP();
            if (ip !== '' && (func !== 'bmcColdReset' || confirm('Cold reset the BMC of ' + ip + '?'))) {
                callCS(func, { 'ip': ip });
            }
            return false;
        });
    });
    this.find('tbody').on('click', 'td', function () {
        var row = $(this).closest('tr');
        row.addClass('info').siblings().removeClass('info');
        callCS('onAssetSelected', { 'ip': row.attr('data-key'), 'colIndex': $(this).index() });
    });
    this.find('.assetlist-pager').on('click', 'a', function () {
        self.page = parseInt($(this).data('page'), 10);
        self.doPaging();
        return false;
    });
};

ASSETLIST.prototype.insertRow = function (key, assetJson) {
    var asset = JSON.parse(assetJson);
    var row = $('<tr class="table-row"></tr>').attr('data-key', key);
    for (var i = 0; i < this.columns.length; i++) {
        row.append($('<td></td>').addClass('cell-' + this.columns[i].key));
    }
    this.find('tbody').append(row);
    this.setCell(key, 'IP', asset.ip);
    this.setState(key, asset.state.status, asset.state.health, asset.state.message);
    this.setHostname(key, asset.hostname);
    this.setCell(key, 'SKU', asset.systemSKU);
    this.setCell(key, 'PKs', asset.productKeys);
    this.setUID(key, asset.uid);
    this.setIntrusion(key, asset.intrusion);
};

ASSETLIST.prototype.removeRow = function (key) {
    this.row(key).remove();
    this.doPaging();
};

// shows the rows of the current page and tells C# which hosts are visible
ASSETLIST.prototype.doPaging = function () {
    var rows = this.find('tr.table-row');
    var numPages = Math.max(1, Math.ceil(rows.length / this.perPage));
    this.page = Math.min(Math.max(this.page, 1), numPages);
    var first = (this.page - 1) * this.perPage;
    var ips = [];
    for (var i = 0; i < rows.length; i++) {
        var visible = i >= first && i < first + this.perPage;
        $(rows[i]).toggle(visible);
        if (visible) { ips.push($(rows[i]).attr('data-key')); }
    }
    this.find('.assetlist-pager').html(pagerHtml(this.page, numPages));
    callCS('monitoringHosts', { 'ips': ips });
};

ASSETLIST.prototype.setCell = function (ip, name, value) {
    this.row(ip).find('.cell-' + name).html(showValue(value));
};

ASSETLIST.prototype.setState = function (ip, status, health, message) {
    this.setCell(ip, 'STATUS', status);
    this.setCell(ip, 'HEALTH', health);
    this.setCell(ip, 'MESSAGE', message);
};

ASSETLIST.prototype.setHostname = function (ip, value) {
    this.setCell(ip, 'HOSTNAME', value);
};

ASSETLIST.prototype.setUID = function (ip, value) {
    this.setCell(ip, 'UID', value);
};

ASSETLIST.prototype.setIntrusion = function (ip, value) {
    this.setCell(ip, 'INTRUSION', value);
};

ASSETLIST.prototype.toggleMinimize = function () {
    this.find('.assetlist-body').toggle();
};
