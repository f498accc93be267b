// Common functions of the page (ES5 for the IE11 WebBrowser).
// C# calls the page through WebBrowser.InvokeScript('runJS' | 'geval', [script]);
// the page calls C# through window.external.runCS(func, JSON.stringify(param)).
var BLANK_IMG = 'data:image/gif;base64,R0lGODlhAQABAIAAAAAAAP///yH5BAEAAAAALAAAAAABAAEAAAIBRAA7';

// runs a script body and returns its value
function runJS(script) {
    var result = (new Function(script))();
    return (result === undefined || result === null) ? '' : String(result);
}

// runs a script in global scope
function geval(script) {
    (0, eval)(script);
    return '';
}

function callCS(func, param) {
    var result = window.external.runCS(func, JSON.stringify(param || {}));
    return (result === undefined || result === null) ? '' : String(result);
}

function callCSJson(func, param) {
    var text = callCS(func, param);
    return text ? JSON.parse(text) : null;
}

function debugShow(msg) {
    callCS('onDebugMessage', { 'msg': String(msg) });
}

function escapeHtml(value) {
    return String(value).replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;').replace(/"/g, '&quot;').replace(/'/g, '&#39;');
}

function showValue(value) {
    return (value === null || value === undefined || value === '') ? 'N/A' : escapeHtml(value);
}

// a table of rows (objects) under columns [{title, key}]
function tableHtml(columns, rows) {
    var html = '<table class="table table-condensed table-bordered"><thead><tr>';
    var i, j;
    for (i = 0; i < columns.length; i++) {
        html += '<th>' + escapeHtml(columns[i].title) + '</th>';
    }
    html += '</tr></thead><tbody>';
    for (j = 0; j < rows.length; j++) {
        html += '<tr>';
        for (i = 0; i < columns.length; i++) {
            html += '<td>' + showValue(rows[j][columns[i].key]) + '</td>';
        }
        html += '</tr>';
    }
    if (rows.length === 0) {
        html += '<tr><td colspan="' + columns.length + '">No data</td></tr>';
    }
    return html + '</tbody></table>';
}

// bootstrap pagination; each link carries data-page
function pagerHtml(page, numPages) {
    var html = '<ul class="pagination pagination-sm">';
    for (var p = 1; p <= numPages; p++) {
        html += '<li' + (p === page ? ' class="active"' : '') + '><a href="#" data-page="' + p + '">' + p + '</a></li>';
    }
    return html + '</ul>';
}

// a detail module that draws the JSON that func answers for an ip
function drawDetail(target, title, data, body) {
    var html = '<h4>' + escapeHtml(title) + '</h4>';
    if (data === null) {
        html += '<p>No data</p>';
    } else {
        html += body(data) + '<p class="small text-muted">' + (data.dt ? 'Updated ' + escapeHtml(data.dt) : 'Not updated yet') + '</p>';
    }
    $('#' + target).html(html);
}

$(document).ready(function () {
    $('#imgLogo').attr('src', BLANK_IMG);
});
