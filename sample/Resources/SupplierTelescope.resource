<?xml version="1.0" encoding="utf-8"?>
<Resource>
  <SupplierIcon>Telescope</SupplierIcon>
</Resource>
