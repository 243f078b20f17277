<?xml version="1.0" encoding="utf-8"?>
<TriPlusIIMethodData>
  <WorkingMode>SPMEarrow</WorkingMode>
  <MethodDescription>SPME Arrow injection with the default values</MethodDescription>
</TriPlusIIMethodData>
