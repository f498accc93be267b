// Detail tab: field replaceable unit information of a host.
function FRU(target, name) {
    this.target = target;
    this.name = name;
}

FRU.prototype.fields = [
    ['System Manufacturer', 'SystemManufacturer'], ['System Model', 'SystemModel'], ['System Serial Number', 'SystemSerialNum'],
    ['System Part Number', 'SystemPartNum'], ['BIOS Version', 'BiosVersion'], ['UUID', 'UUID'], ['Redfish Version', 'RedfishVersion'],
    ['Firmware Version', 'FirmwareVersion'], ['Firmware Type', 'FirmwareType'], ['GUID', 'GUID'], ['Board Manufacturer', 'BoardManufacturer'],
    ['Board ID', 'BoardID'], ['Board Product Name', 'BoardProductName'], ['Board Serial Number', 'BoardSerialNum'],
    ['Chassis Type', 'ChassisType'], ['Chassis Serial Number', 'ChassisSerialNumber'], ['Chassis Part Number', 'ChassisPartNumber']
];

FRU.prototype.render = function (ip) {
    var fields = this.fields;
    drawDetail(this.target, 'FRU', callCSJson('fetchFRUData', { 'ip': ip }), function (fru) {
        var rows = [];
        for (var i = 0; i < fields.length; i++) {
            rows.push({ 'name': fields[i][0], 'value': fru[fields[i][1]] });
        }
        return tableHtml([{ title: 'Item', key: 'name' }, { title: 'Value', key: 'value' }], rows);
    });
};
