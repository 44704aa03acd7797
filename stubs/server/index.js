// Starts every stand-in of this project on this machine, in one process (see README.md):
// MongoDB (27017), SQL Server for the POS database (1433), POS web API (5601), loyalty API (5602),
// SMS gateway (5603) and SMTP (2525). Mail goes to stubs/outbox.
const path = require('path');
const root = path.resolve(__dirname, '..', '..');
const outbox = path.join(root, 'stubs', 'outbox');

require('./mongo').start(27017, path.join(root, 'src', 'SeedData', 'SKINCLINIC.json'));
require('./tds').start(1433);
require('./pos').start(5601);
require('./loyalty').start(5602);
require('./sms').start(5603);
require('./smtp').start(2525, outbox);
