// The discovery dialog (in the modal modalId): search BMCs, add found hosts, manage credentials.
function DISCOVERY(modalId) {
    this.modalId = modalId;
}

DISCOVERY.prototype.find = function (selector) {
    return $('#' + this.modalId).find(selector);
};

DISCOVERY.prototype.render = function () {
    var self = this;
    this.find('.modal-header').html('<button type="button" class="close" data-dismiss="modal">&times;</button><h4 class="modal-title">Discovery</h4>');
    this.find('.modal-body').html(
        '<form class="form-horizontal disc-search">' +
        '<div class="form-group"><label class="col-sm-3 control-label">Mode</label><div class="col-sm-9">' +
        '<label class="radio-inline"><input type="radio" name="disc-mode" value="single" checked> Single</label>' +
        '<label class="radio-inline"><input type="radio" name="disc-mode" value="range"> Range</label></div></div>' +
        '<div class="form-group"><label class="col-sm-3 control-label">IP</label><div class="col-sm-6"><input class="form-control input-sm disc-ip"></div>' +
        '<div class="col-sm-3"><input class="form-control input-sm disc-to" placeholder="to (last number)" disabled></div></div>' +
        '<div class="form-group"><label class="col-sm-3 control-label">Credential</label><div class="col-sm-9"><select class="form-control input-sm disc-credential"></select></div></div>' +
        '<button class="btn btn-primary btn-sm disc-go">Search</button></form>' +
        '<div class="disc-results"></div>' +
        '<button class="btn btn-default btn-sm disc-add">Add selected hosts</button>' +
        '<hr><h5>Credential</h5><form class="form-inline disc-cred">' +
        '<input class="form-control input-sm cred-name" placeholder="name"> ' +
        '<input class="form-control input-sm cred-old-username" placeholder="old user name"> ' +
        '<input class="form-control input-sm cred-old-password" type="password" placeholder="old password"> ' +
        '<input class="form-control input-sm cred-username" placeholder="user name"> ' +
        '<input class="form-control input-sm cred-password" type="password" placeholder="password"> ' +
        '<button type="button" class="btn btn-default btn-sm cred-add">Add</button> ' +
        '<button type="button" class="btn btn-default btn-sm cred-upd">Update</button> ' +
        '<button type="button" class="btn btn-default btn-sm cred-del">Delete</button></form>');
    this.find('.modal-footer').html('<button type="button" class="btn btn-default btn-sm" data-dismiss="modal">Close</button>');
    this.loadCredentials();

    this.find('input[name=disc-mode]').change(function () {
        self.find('.disc-to').prop('disabled', $(this).val() !== 'range');
    });
    this.find('.disc-go').click(function () {
        self.search();
        return false;
    });
    this.find('.disc-add').click(function () {
        self.find('.disc-check:checked').each(function () {
            callCS('addHost', { 'ip': $(this).val() });
        });
        return false;
    });
    this.find('.cred-add').click(function () {
        callCS('addCredential', { 'credentialName': self.value('.cred-name'), 'username': self.value('.cred-username'), 'password': self.value('.cred-password') });
        self.loadCredentials();
        return false;
    });
    this.find('.cred-upd').click(function () {
        callCS('updCredential', {
            'credentialName': self.value('.cred-name'), 'old_username': self.value('.cred-old-username'), 'old_password': self.value('.cred-old-password'),
            'username': self.value('.cred-username'), 'password': self.value('.cred-password')
        });
        return false;
    });
    this.find('.cred-del').click(function () {
        callCS('delCredential', { 'credentialName': self.value('.cred-name'), 'old_username': self.value('.cred-old-username'), 'old_password': self.value('.cred-old-password') });
        self.loadCredentials();
        return false;
    });
};

DISCOVERY.prototype.value = function (selector) {
    return this.find(selector).val();
};

DISCOVERY.prototype.loadCredentials = function () {
    var select = this.find('.disc-credential').empty();
    var names = callCSJson('getCredentialNames', {}) || [];
    for (var i = 0; i < names.length; i++) {
        select.append($('<option></option>').val(names[i].name).text(names[i].name));
    }
};

DISCOVERY.prototype.search = function () {
    var param = {
        'mode': this.find('input[name=disc-mode]:checked').val(),
        'ip': this.value('.disc-ip'),
        'to': this.value('.disc-to'),
        'credential': this.value('.disc-credential')
    };
    callCS('discovery', param);
    this.poll();
};

// lists each address with its state (1 while it has no answer) until every one has answered
DISCOVERY.prototype.poll = function () {
    var self = this;
    var results = callCSJson('discoveryResult', {}) || [];
    var pending = false;
    var checked = this.find('.disc-check:checked').map(function () { return $(this).val(); }).get();
    var html = '<table class="table table-condensed"><thead><tr><th></th><th>IP</th><th>State</th><th>Message</th></tr></thead><tbody>';
    for (var i = 0; i < results.length; i++) {
        pending = pending || results[i].state === 1;
        html += '<tr><td><input type="checkbox" class="disc-check" value="' + escapeHtml(results[i].ip) + '"' + (results[i].state === 1 ? ' disabled' : '') + ($.inArray(results[i].ip, checked) >= 0 ? ' checked' : '') + '></td>' +
            '<td>' + escapeHtml(results[i].ip) + '</td><td>' + (results[i].state === 1 ? 'Searching' : results[i].state) + '</td>' +
            '<td>' + escapeHtml(results[i].msg) + '</td></tr>';
    }
    this.find('.disc-results').html(html + '</tbody></table>');
    window.clearTimeout(discoveryTmer);
    if (pending) {
        discoveryTmer = window.setTimeout(function () { self.poll(); }, 1000);
    }
};

DISCOVERY.prototype.showModal = function () {
    $('#' + this.modalId).modal('show');
};
