// Detail tab: processors and memory of a host.
function COMINFO(target, name) {
    this.target = target;
    this.name = name;
}

COMINFO.prototype.render = function (ip) {
    drawDetail(this.target, 'Component Information', callCSJson('fetchComponentInfoData', { 'ip': ip }), function (info) {
        return '<h5>Processors</h5>' + tableHtml([
            { title: 'Name', key: 'Name' }, { title: 'Model', key: 'Model' }, { title: 'Manufacturer', key: 'Manufacturer' },
            { title: 'Speed (MHz)', key: 'OperatingSpeedMHz' }, { title: 'Cores', key: 'TotalCores' }, { title: 'Threads', key: 'TotalThreads' },
            { title: 'State', key: 'State' }, { title: 'Health', key: 'Health' }], info.processors) +
            '<h5>Memory</h5>' + tableHtml([
            { title: 'Name', key: 'Name' }, { title: 'Type', key: 'MemoryDeviceType' }, { title: 'Capacity (MiB)', key: 'CapacityMiB' },
            { title: 'Speed (MHz)', key: 'OperatingSpeedMhz' }, { title: 'ECC', key: 'ErrorCorrection' }, { title: 'Manufacturer', key: 'Manufacturer' },
            { title: 'Serial Number', key: 'SerialNumber' }, { title: 'Part Number', key: 'PartNumber' },
            { title: 'State', key: 'State' }, { title: 'Health', key: 'Health' }], info.memory);
    });
};
