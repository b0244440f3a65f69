<?xml version="1.0" encoding="utf-8"?>
<!-- CorelDRAW reads this file from the add-in's folder (Addons\VallaBex) and adds the VallaBex check button
     (AppUI.xslt) to the end of the Window > Dockers menu. -->
<xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform" xmlns:frmwrk="Corel Framework Data">
  <xsl:output method="xml" encoding="UTF-8" indent="yes"/>

  <frmwrk:uiconfig>
    <frmwrk:applicationInfo userConfiguration="true" />
  </frmwrk:uiconfig>

  <xsl:template match="node()|@*">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
    </xsl:copy>
  </xsl:template>

  <xsl:template match="uiConfig/commandBars/commandBarData[@guid='3eaa9bbe-28fd-4672-9128-02974ee96332']/menu">
    <xsl:copy>
      <xsl:apply-templates select="node()|@*"/>
      <item guidRef="9d9c03e6-75b3-4bfa-aaa1-45c73b38c0f2"/>
    </xsl:copy>
  </xsl:template>
</xsl:stylesheet>
