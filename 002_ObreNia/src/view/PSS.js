// Detail tab: power supplies of a host.
function PSS(target, name) {
    this.target = target;
    this.name = name;
}

PSS.prototype.render = function (ip) {
    drawDetail(this.target, 'Power Supply Summary', callCSJson('fetchPowerSupplyData', { 'ip': ip }), function (list) {
        return tableHtml([
            { title: 'Model', key: 'Model' }, { title: 'Type', key: 'PowerSupplyType' }, { title: 'Manufacturer', key: 'Manufacturer' },
            { title: 'Serial Number', key: 'SerialNumber' }, { title: 'Part Number', key: 'PartNumber' }, { title: 'Firmware', key: 'FirmwareVersion' },
            { title: 'Input (V)', key: 'LineInputVoltage' }, { title: 'Capacity (W)', key: 'PowerCapacityWatts' },
            { title: 'Output (W)', key: 'LastPowerOutputWatts' }, { title: 'State', key: 'State' }, { title: 'Health', key: 'Health' }], list.psus);
    });
};
