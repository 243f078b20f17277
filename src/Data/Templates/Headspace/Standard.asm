<?xml version="1.0" encoding="utf-8"?>
<TriPlusIIMethodData>
  <WorkingMode>Headspace</WorkingMode>
  <MethodDescription>Headspace injection with the default values</MethodDescription>
</TriPlusIIMethodData>
