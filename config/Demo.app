<?xml version="1.0" encoding="utf-8"?>
<ParametrizedData>
  <ApplicationDescription Name="Demo" Version="1.0" />
</ParametrizedData>
