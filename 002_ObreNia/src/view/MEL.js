// Detail tab: maintenance event log of a host, a page at a time (paged like HEL).
function MEL(target, name) {
    HEL.call(this, target, name);
}

MEL.prototype = Object.create(HEL.prototype);
MEL.prototype.constructor = MEL;
MEL.prototype.func = 'melTable';
MEL.prototype.title = 'Maintenance Event Log';
MEL.prototype.columns = [
    { title: 'Id', key: 'Id' }, { title: 'Created', key: 'Created' }, { title: 'Severity', key: 'Severity' },
    { title: 'Interface', key: 'Interface' }, { title: 'User', key: 'User' }, { title: 'Source', key: 'Source' },
    { title: 'Message', key: 'Message' }
];
