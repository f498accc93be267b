// Detail tab: sensor readings of a host.
function SENSOR(target, name) {
    this.target = target;
    this.name = name;
}

SENSOR.prototype.categories = { 1: 'Temperature', 2: 'Voltage', 4: 'Fan', 16: 'Battery' };

SENSOR.prototype.render = function (ip) {
    var categories = this.categories;
    drawDetail(this.target, 'Sensor', callCSJson('fetchSensorData', { 'ip': ip }), function (table) {
        for (var i = 0; i < table.sensors.length; i++) {
            table.sensors[i].Category = categories[table.sensors[i].SensorCategory];
        }
        return tableHtml([
            { title: 'Name', key: 'Name' }, { title: 'Category', key: 'Category' }, { title: 'Reading', key: 'Reading' },
            { title: 'Low NR', key: 'LowNR' }, { title: 'Low CT', key: 'LowCT' }, { title: 'High CT', key: 'HighCT' },
            { title: 'High NR', key: 'HighNR' }, { title: 'State', key: 'State' }, { title: 'Health', key: 'Health' }], table.sensors);
    });
};
