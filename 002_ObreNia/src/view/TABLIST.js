// The detail tabs of the selected host; ModTabList adds the pages and switches them.
function TABLIST(target, name) {
    this.target = target;
    this.name = name;
    this.ip = '';
    $('#' + target).html('<div class="tablist-title"></div><ul class="nav nav-tabs"></ul><div class="tab-content"></div>').hide();
    $('#' + target).find('.nav-tabs').on('click', 'a', function () {
        callCS('onTabChanged', { 'tabIndex': $(this).parent().index() });
        return false;
    });
}

TABLIST.prototype.find = function (selector) {
    return $('#' + this.target).find(selector);
};

TABLIST.prototype.pageCreate = function (name, title, img) {
    this.find('.nav-tabs').append('<li><a href="#"><span class="tab-img ' + escapeHtml(img) + '"></span> ' + escapeHtml(title) + '</a></li>');
    this.find('.tab-content').append($('<div class="tab-pane"></div>').attr('id', name));
};

TABLIST.prototype.tabIndex = function (index) {
    this.find('.nav-tabs li').removeClass('active').eq(index).addClass('active');
};

TABLIST.prototype.pageShow = function (index) {
    this.tabIndex(index);
    this.find('.tab-pane').removeClass('active').hide().eq(index).addClass('active').show();
};

TABLIST.prototype.render = function (ip) {
    this.ip = ip;
    this.find('.tablist-title').text(ip);
    $('#' + this.target).show();
};
