// Detail tab: health event log of a host, a page at a time.
function HEL(target, name) {
    this.target = target;
    this.name = name;
    this.ip = '';
    this.page = 1;
    this.perPage = 10;
    var self = this;
    $('#' + target).on('click', '.pagination a', function () {
        self.page = parseInt($(this).data('page'), 10);
        self.render(self.ip);
        return false;
    });
}

HEL.prototype.func = 'helTable';
HEL.prototype.title = 'Health Event Log';
HEL.prototype.columns = [
    { title: 'Id', key: 'Id' }, { title: 'Created', key: 'Created' }, { title: 'Severity', key: 'Severity' },
    { title: 'Sensor Type', key: 'SensorType' }, { title: 'Sensor Number', key: 'SensorNumber' },
    { title: 'Entry Code', key: 'EntryCode' }, { title: 'Message', key: 'Message' }
];

HEL.prototype.render = function (ip) {
    if (ip !== this.ip) {
        this.ip = ip;
        this.page = 1;
    }
    var columns = this.columns;
    drawDetail(this.target, this.title, callCSJson(this.func, { 'ip': ip, 'page': this.page, 'perPage': this.perPage }), function (table) {
        return tableHtml(columns, table.records) + pagerHtml(table.page, table.numPages) +
            '<p class="small">' + table.count + ' records</p>';
    });
};
